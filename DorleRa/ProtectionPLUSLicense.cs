/*
 * Holds one program's licence in memory and on disk. Load, or a server answer through
 * RequestLicense, passes the licence text to ReadLicense, which verifies the signature and copies
 * the fields into the public values. Validate then compares the loaded licence with this computer
 * and with today's date. Every public operation first clears LastError and leaves a LicenseError
 * there when it fails, so callers read the reason after a false result. The loaded values are
 * shared state: ClearValues resets them on each Load, and ReadLicense replaces them only after a
 * licence verifies and reads in full.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using System.Collections.Generic;
using Microsoft.Win32;

using com.softwarekey.Client.Licensing;
using com.softwarekey.Client.Licensing.Network;
using com.softwarekey.Client.WebService.XmlLicenseFileService;

namespace DorleRa
{
    /// <summary>
    /// The Protection PLUS licence of one program: its signed licence file in the user's
    /// application data, checked against this computer's identifiers and today's date, and
    /// activated or refreshed through DorleRa's licence server.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
    class ProtectionPLUSLicense
    {
        #region Variable Declarations

        //<- Author key that licence files and session certificates are signed with
        internal static readonly AuthorEncryptionKey key = new AuthorEncryptionKey("<AUTHOR_KEY_DORLERA>");

        //<- Hardware names that only hypervisors report
        static readonly string[] asHypervisors = { "VMware", "VirtualBox", "QEMU", "KVM", "Xen", "Virtual Machine", "Parallels" };

        /// <summary>
        /// Path of the file that SaveCertificate writes a floating session's certificate to; it is
        /// public, unlike the licence file path.
        /// </summary>
        public readonly string sAppDataFloatingLicense;
        readonly string sLicenseFile;
        /// <summary>
        /// The identifiers that Validate compares and that every server request carries.
        /// </summary>
        readonly List<SystemIdentifierAlgorithm> lstIdentifiers;

        /// <summary>
        /// The verified licence; null means nothing is loaded, which Validate reports as 9200.
        /// </summary>
        XElement xLicense = null;
        bool bFloating = false;

        /// <summary>
        /// Null after an operation that succeeded; otherwise holds the first failure that operation
        /// met.
        /// </summary>
        public LicenseError LastError = null;
        public int LicenseID = 0;
        public DateTime SignatureDate = DateTime.MinValue;
        public DateTime EffectiveEndDate = DateTime.MinValue;
        public LicenseCustomer Customer = new LicenseCustomer();
        public int QuantityOrdered = 0;
        public string ActivationPassword = "";
        public string InstallationName = "";
        public string EncryptionKeyID = "";

        internal class LicenseCustomer
        {
            public string CompanyName = "";
        }

        #endregion //<- End "Variable Declarations"

        public ProtectionPLUSLicense(string sProgramName)
            : this(sProgramName, new List<SystemIdentifierAlgorithm>(new SystemIdentifierAlgorithm[] {
                        new NicIdentifierAlgorithm(),
                        new ComputerNameIdentifierAlgorithm(),
                        new HardDiskVolumeSerialIdentifierAlgorithm(),
                    }))
        {
        }

        public ProtectionPLUSLicense(string sProgramName, List<SystemIdentifierAlgorithm> lstSystemIdentifiers)
        {
            // Both files go in a DorleRa folder under the user's roaming application data and are
            // named after the program, for example "Electrical License.xml".
            string sFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorleRa");
            sLicenseFile = Path.Combine(sFolder, sProgramName + " License.xml");
            sAppDataFloatingLicense = Path.Combine(sFolder, sProgramName + " Floating License.xml");
            lstIdentifiers = lstSystemIdentifiers;
        }

        /// <summary>
        /// True when the BIOS names a hypervisor; false where the system reports nothing.
        /// </summary>
        public static bool IsVM()
        {
            string sHardware = "";
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // Reading a registry value that is missing returns null, which concatenates as
                // empty text.
                using (RegistryKey oKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                {
                    if (oKey != null)
                    {
                        sHardware = oKey.GetValue("SystemManufacturer") + " " + oKey.GetValue("SystemProductName");
                    }
                }
            }
            else
            {
                // On other platforms the DMI vendor and product names are read from sysfs, where
                // those files exist.
                foreach (string sFile in new string[] { "/sys/class/dmi/id/sys_vendor", "/sys/class/dmi/id/product_name" })
                {
                    if (File.Exists(sFile))
                    {
                        sHardware += File.ReadAllText(sFile) + " ";
                    }
                }
            }

            // A case-insensitive substring test, so vendor text that contains "virtualbox"
            // anywhere counts.
            return asHypervisors.Any(s => sHardware.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        #region Licence File

        public bool Load()
        {
            string sError;
            return Load(out sError);
        }

        /// <summary>
        /// No file: false with LastError null. A file that can't be read or verified: false with
        /// LastError and its text in sError.
        /// </summary>
        public bool Load(out string sError)
        {
            sError = "";
            LastError = null;
            // Cleared first, so a missing or bad file never leaves an earlier licence loaded.
            ClearValues();

            if (File.Exists(sLicenseFile) == false)
            {
                return false;
            }

            bool bResult = false;
            try
            {
                bResult = ReadLicense(File.ReadAllText(sLicenseFile));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only read failures are caught here; any other exception passes to the caller.
                LastError = new LicenseError(9001, 0, "The license file can't be read.", ex);
            }

            // Both failure paths set LastError: ReadLicense on a bad signature or format, and the
            // catch on a read error.
            if (bResult == false)
            {
                sError = LastError.ToString();
            }
            return bResult;
        }

        public bool Save(string sLicense)
        {
            LastError = null;
            // Writes the text exactly as given, without verifying it or loading it.
            return WriteFile(sLicenseFile, sLicense);
        }

        //<- Removes the licence file and the loaded values
        public void Clear()
        {
            LastError = null;
            ClearValues();
            try
            {
                // A file that is already gone is not an error.
                if (File.Exists(sLicenseFile))
                {
                    File.Delete(sLicenseFile);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                LastError = new LicenseError(9004, 0, "The license file can't be removed.", ex);
            }
        }

        public bool SaveCertificate(NetworkSession oSession)
        {
            LastError = null;
            if (oSession.Certificate == null)
            {
                LastError = new LicenseError(9300, 0, "There is no verified session certificate.", null);
                return false;
            }
            // Writes the certificate's XML to the floating licence file, replacing any earlier
            // one.
            return WriteFile(sAppDataFloatingLicense, oSession.Certificate.Xml);
        }

        /// <summary>
        /// Verifies a signed licence with the author key and takes its values. Nothing is taken
        /// unless all of it reads.
        /// </summary>
        bool ReadLicense(string sLicense)
        {
            LicenseError oError;
            // A licence whose signature does not verify with the author key yields null, along
            // with the error from Verify.
            XElement xVerified = key.Verify(sLicense, out oError);
            if (xVerified == null)
            {
                LastError = oError;
                return false;
            }

            try
            {
                // An explicit conversion of an absent element gives null, so missing numbers read
                // 0 and a missing flag reads false; text that is not a number or boolean throws
                // FormatException.
                int nLicenseID = (int?)xVerified.Element("LicenseID") ?? 0;
                int nQuantity = (int?)xVerified.Element("QuantityOrdered") ?? 0;
                bool bIsFloating = (bool?)xVerified.Element("Floating") ?? false;
                // The signature date is read as UTC, and the end date with no time zone so that
                // Validate compares it with the local calendar date.
                DateTime dtSignature = ReadDate(xVerified, "SignatureDate", XmlDateTimeSerializationMode.Utc);
                DateTime dtEnd = ReadDate(xVerified, "EffectiveEndDate", XmlDateTimeSerializationMode.Unspecified);

                XElement xCustomer = xVerified.Element("Customer");
                // From here on nothing throws, so the fields are assigned only after every value
                // has parsed; xLicense is set last and marks the licence as loaded.
                Customer = new LicenseCustomer();
                Customer.CompanyName = (string)xCustomer?.Element("CompanyName") ?? "";
                LicenseID = nLicenseID;
                QuantityOrdered = nQuantity;
                bFloating = bIsFloating;
                SignatureDate = dtSignature;
                EffectiveEndDate = dtEnd;
                ActivationPassword = (string)xVerified.Element("ActivationPassword") ?? "";
                EncryptionKeyID = (string)xVerified.Element("EncryptionKeyID") ?? "";
                xLicense = xVerified;
            }
            catch (FormatException ex)
            {
                LastError = new LicenseError(9001, 0, "The license file is not valid.", ex);
                return false;
            }
            return true;
        }

        //<- Missing date is DateTime.MinValue
        static DateTime ReadDate(XElement xLicense, string sName, XmlDateTimeSerializationMode eMode)
        {
            // Null when the element is absent; XmlConvert throws FormatException on bad text,
            // which ReadLicense catches.
            string sDate = (string)xLicense.Element(sName);
            if (string.IsNullOrEmpty(sDate))
            {
                return DateTime.MinValue;
            }
            return XmlConvert.ToDateTime(sDate, eMode);
        }

        void ClearValues()
        {
            // InstallationName is not reset here: it is never read from a licence and is only sent
            // with requests.
            xLicense = null;
            bFloating = false;
            LicenseID = 0;
            SignatureDate = DateTime.MinValue;
            EffectiveEndDate = DateTime.MinValue;
            Customer = new LicenseCustomer();
            QuantityOrdered = 0;
            ActivationPassword = "";
            EncryptionKeyID = "";
        }

        bool WriteFile(string sFile, string sText)
        {
            try
            {
                // The DorleRa folder may not exist yet; CreateDirectory does nothing when it does.
                Directory.CreateDirectory(Path.GetDirectoryName(sFile));
                File.WriteAllText(sFile, sText);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Uses the same code 9004 as a failed delete, with the path in the text.
                LastError = new LicenseError(9004, 0, "The file can't be written: " + sFile, ex);
                return false;
            }
        }

        #endregion //<- End Licence File

        #region Validation

        public bool IsFloating()
        {
            return bFloating;
        }

        /// <summary>
        /// Checks the loaded licence against this computer's identifiers (9400) and today (9203).
        /// With bShowOutput each check and its result goes to AutoCAD's command line.
        /// </summary>
        public bool Validate(bool bShowOutput)
        {
            LastError = null;
            if (xLicense == null)
            {
                LastError = new LicenseError(9200, 0, "No license is loaded.", null);
                WriteOutput(bShowOutput, "\nProtection Plus license: none loaded." + GetError());
                return false;
            }

            WriteOutput(bShowOutput, "\nProtection Plus license ID " + LicenseID + ", signed " + SignatureDate.ToString("u"));

            // Every identifier is checked and printed even after a mismatch; only the first
            // mismatch is kept, and it takes precedence over any expiry found below.
            foreach (SystemIdentifierAlgorithm oAlgorithm in lstIdentifiers)
            {
                bool bMatch = oAlgorithm.Matches(xLicense);
                WriteOutput(bShowOutput, "\nSystem identifier " + oAlgorithm.Name + ": " + (bMatch ? "matches" : "changed"));
                if (bMatch == false && LastError == null)
                {
                    LastError = new LicenseError(9400, 0, "This computer's system identifiers have changed (" + oAlgorithm.Name + ").", null);
                }
            }

            // A licence without an end date never expires.
            if (EffectiveEndDate == DateTime.MinValue)
            {
                WriteOutput(bShowOutput, "\nEffective end date: none");
            }
            else
            {
                // The test is strictly later, so the licence is still valid on its end date and
                // expires from the next day on.
                bool bExpired = DateTime.Today > EffectiveEndDate;
                WriteOutput(bShowOutput, "\nEffective end date " + EffectiveEndDate.ToShortDateString() + ": " + (bExpired ? "expired" : "valid"));
                if (bExpired && LastError == null)
                {
                    LastError = new LicenseError(9203, 0, "The license expired on " + EffectiveEndDate.ToShortDateString() + ".", null);
                }
            }

            // The result is whatever LastError holds after all the checks, so any mismatch or
            // expiry gives false.
            WriteOutput(bShowOutput, LastError == null ? "\nLicense is valid." : "\nLicense is not valid." + GetError());
            return LastError == null;
        }

        static void WriteOutput(bool bShowOutput, string sText)
        {
            // Checked before AutoCAD is touched, so validation without output needs no active
            // document.
            if (bShowOutput)
            {
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(sText);
            }
        }

        #endregion //<- End Validation

        #region Licence Server

        /// <summary>
        /// Asks the server for a fresh licence; a verified one is taken and returned in sLicense
        /// for the caller to save.
        /// </summary>
        public bool RefreshLicense(XmlLicenseFileService oService, ref string sLicense)
        {
            // Built from the loaded licence's ID and password, so a licence must be loaded first;
            // otherwise the request carries 0 and empty text.
            XElement xRequest = LicenseRequest("Refresh", LicenseID, ActivationPassword);
            string sResponse;
            if (RequestLicense(oService, () => oService.Refresh(xRequest.ToString()), out sResponse) == false)
            {
                return false;
            }
            // Reached only after the answer verified and loaded; on failure sLicense keeps what
            // the caller passed in.
            sLicense = sResponse;
            return true;
        }

        /// <summary>
        /// Activates this installation; a verified licence that comes back is saved.
        /// </summary>
        public bool ActivateOnline(int nLicenseID, string sPassword)
        {
            // A new service object for each activation; if it can't be made, RequestLicense fails
            // with 9101.
            WebServiceHelper wsh = new WebServiceHelper();
            XmlLicenseFileService oService = wsh.CreateXmlLicenseFileServiceObject();

            XElement xRequest = LicenseRequest("Activate", nLicenseID, sPassword);
            string sResponse;
            if (RequestLicense(oService, () => oService.Activate(xRequest.ToString()), out sResponse) == false)
            {
                return false;
            }
            // The answer is already loaded in memory, so false here means only the write failed,
            // with 9004 in LastError.
            return Save(sResponse);
        }

        XElement LicenseRequest(string sName, int nLicenseID, string sPassword)
        {
            // The root element is named after the operation, for example <Activate>, and holds
            // LicenseID, ActivationPassword and InstallationName, followed by the XML elements of
            // each identifier.
            return new XElement(sName,
                new XElement("LicenseID", nLicenseID),
                new XElement("ActivationPassword", sPassword),
                new XElement("InstallationName", InstallationName),
                lstIdentifiers.SelectMany(o => o.ToXml()));
        }

        /// <summary>
        /// Sends one request; no service or a refused request is error 9101. An answer must be a
        /// licence that verifies, which is then loaded.
        /// </summary>
        bool RequestLicense(XmlLicenseFileService oService, Func<string> fnSend, out string sResponse)
        {
            LastError = null;
            sResponse = null;
            if (oService == null)
            {
                LastError = new LicenseError(9101, 0, "There is no license server service.", null);
                return false;
            }
            try
            {
                // The send arrives as a delegate so that Refresh and Activate share this error
                // handling.
                sResponse = fnSend();
            }
            catch (WebException ex)
            {
                // Only WebException is caught; any other failure from the call propagates.
                LastError = new LicenseError(9101, 0, "The license server can't be reached.", ex);
                return false;
            }
            // A reply that fails verification still comes back in sResponse, but the result is
            // false with ReadLicense's error.
            return ReadLicense(sResponse);
        }

        #endregion //<- End Licence Server

        #region Errors

        public string GetError()
        {
            return GetError(LastError);
        }

        //<- "" when there is no error, else "\n\n" and the error's number, extended number and text
        public string GetError(LicenseError oError)
        {
            if (oError == null)
            {
                return "";
            }
            // The leading blank line sets the error apart when it is appended to a message, as
            // Validate does.
            return "\n\n" + oError.ToString();
        }

        #endregion //<- End Errors
    }
}
