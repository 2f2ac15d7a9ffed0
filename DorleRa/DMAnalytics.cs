using System;
using System.Collections.Generic;
using System.IO;

namespace DorleRa
{
    /// <summary>
    /// Keeps the demo property and traits and logs each event to a local file. No analytics
    /// service is contacted.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
    class DMAnalytics
    {
        public enum Traits
        {
            ppLicenseId,
            cryptoLicenseId
        }

        public static string HSContactID = "";

        static bool bDemo = false;
        static Dictionary<Traits, string> dictTraits = new Dictionary<Traits, string>();

        public static void SetDemoProperty(bool bIsDemo)
        {
            bDemo = bIsDemo;
        }

        public static void SetTrait(Traits trait, string sValue)
        {
            dictTraits[trait] = sValue;
        }

        /// <summary>
        /// Appends one line (UTC time, event, demo property, traits, HSContactID) to
        /// DorleRa\analytics.log in the user's application-data folder.
        /// </summary>
        public static void Track(string sEvent)
        {
            string sFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorleRa");
            Directory.CreateDirectory(sFolder);

            string sTraits = "";
            foreach (KeyValuePair<Traits, string> kv in dictTraits)
            {
                sTraits += " " + kv.Key + "=" + kv.Value;
            }

            string sLine = DateTime.UtcNow.ToString("o") + "\t" + sEvent + "\tdemo=" + bDemo +
                "\ttraits:" + sTraits + "\tHSContactID=" + HSContactID;
            File.AppendAllText(Path.Combine(sFolder, "analytics.log"), sLine + Environment.NewLine);
        }
    }
}
