/*
 * Connects the add-in to AutoCAD. The load and unload hooks run the licence check and close any
 * network session, and five commands offer licence checking, activation, the about box, validation
 * details and removal. Every path goes through the static DMLicense with the same program name and
 * release date, and results go to the active document's command line. Initialize runs the check
 * with false as its first argument and DMLICENSE with true, and both report through WriteOutcome.
 */
using System;
using System.Windows.Forms;

using Autodesk.AutoCAD.Runtime;

namespace DorleRa
{
    /// <summary>
    /// The DorleRa Electrical add-in as AutoCAD loads it: the startup licence check, the licence
    /// commands, and the release of a floating seat when AutoCAD closes.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
    public class DorleRaApp : IExtensionApplication
    {
        const string sProgramName = "Electrical";
        /// <summary>
        /// Passed to every DMLicense.Check call.
        /// </summary>
        static readonly DateTime dtReleaseDate = new DateTime(2026, 12, 1);

        public void Initialize()
        {
            string sError;
            WriteOutcome(DMLicense.Check(false, sProgramName, dtReleaseDate, out sError), sError);
        }

        public void Terminate()
        {
            // Runs when AutoCAD unloads the add-in.
            DMLicense.CloseNetworkSession(sProgramName, false);
        }

        [CommandMethod("DMLICENSE")]
        public void LicenseCommand()
        {
            string sError;
            WriteOutcome(DMLicense.Check(true, sProgramName, dtReleaseDate, out sError), sError);
            // Adds the expiry text on its own line after the outcome.
            WriteMessage("\n" + DMLicense.GetExpirationText());
        }

        [CommandMethod("DMACTIVATE")]
        public void ActivateCommand()
        {
            DMLicense.Activate(sProgramName);
        }

        [CommandMethod("DMABOUT")]
        public void AboutCommand()
        {
            MessageBox.Show("DorleRa " + sProgramName + DMLicense.AboutString(sProgramName), "About DorleRa " + sProgramName);
        }

        [CommandMethod("DMVALIDATION")]
        public void ValidationCommand()
        {
            DMLicense.PrintValidation(sProgramName);
        }

        [CommandMethod("DMREMOVELICENSE")]
        public void RemoveLicenseCommand()
        {
            // Remove is called only after Load has run with this program's name.
            DMLicense.Load(sProgramName);
            DMLicense.Remove();
        }

        //<- One line on the command line: licensed, or the check's reason (such as DEMO or QUIT)
        static void WriteOutcome(bool bLicensed, string sError)
        {
            string sOutcome = "licensed.";
            if (!bLicensed)
            {
                // An empty reason falls back to "not licensed.", so the line never ends at the
                // colon.
                sOutcome = sError != "" ? sError : "not licensed.";
            }
            WriteMessage("\nDorleRa " + sProgramName + ": " + sOutcome);
        }

        static void WriteMessage(string sMessage)
        {
            // Writes to the editor of whichever document is active at the time of the call.
            Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(sMessage);
        }
    }
}
