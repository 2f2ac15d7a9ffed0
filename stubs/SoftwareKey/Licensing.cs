// Stand-in for the Protection PLUS client library (not the real library): the error type, the
// author key and the system identifier algorithms. Identifiers are this computer's own values.
// Signed documents (licence files, session certificates) are really verified, RSA SHA-256 over the
// document without its Signature element, but only against the key given; the maker's key can't be
// had, and a key that doesn't parse verifies nothing, so every document is refused with an error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace com.softwarekey.Client.Licensing
{
    // Error numbers of the stand-in:
    // 9001 document can't be read or isn't valid, 9002 author key not valid, 9003 signature missing
    // or not matching, 9004 file can't be written or removed, 9101 licence server can't be reached,
    // 9200 no licence loaded, 9203 licence expired, 9300 no verified session certificate,
    // 9301 session dates passed, 9400 system identifiers don't match.
    public class LicenseError
    {
        readonly string message;

        public LicenseError(int errorNumber, int extendedErrorNumber, string message, Exception errorException)
        {
            ErrorNumber = errorNumber;
            ExtendedErrorNumber = extendedErrorNumber;
            this.message = message;
            ErrorException = errorException;
        }

        public int ErrorNumber { get; }
        public int ExtendedErrorNumber { get; }
        public Exception ErrorException { get; }

        public override string ToString()
        {
            string text = "Error " + ErrorNumber + " (extended error " + ExtendedErrorNumber + "): " + message;
            return ErrorException == null ? text : text + " " + ErrorException.Message;
        }
    }

    public class AuthorEncryptionKey
    {
        readonly string publicKeyXml;

        // The author's RSA public key, as RSA key XML.
        public AuthorEncryptionKey(string publicKeyXml)
        {
            this.publicKeyXml = publicKeyXml;
        }

        // Returns the signed document when its signature verifies with this key, else null and the error.
        public XElement Verify(string signedXml, out LicenseError error)
        {
            error = null;
            XElement document;
            try
            {
                document = XElement.Parse(signedXml);
            }
            catch (XmlException ex)
            {
                error = new LicenseError(9001, 0, "The document is not valid XML.", ex);
                return null;
            }

            XElement unsigned = new XElement(document);
            XElement signatureElement = unsigned.Element("Signature");
            if (signatureElement == null)
            {
                error = new LicenseError(9003, 0, "The document is not signed.", null);
                return null;
            }
            signatureElement.Remove();
            byte[] data = Encoding.UTF8.GetBytes(unsigned.ToString(SaveOptions.DisableFormatting));

            using (RSA rsa = RSA.Create())
            {
                try
                {
                    rsa.FromXmlString(publicKeyXml);
                }
                catch (Exception ex)
                {
                    error = new LicenseError(9002, 0, "The author key is not valid.", ex);
                    return null;
                }
                try
                {
                    if (rsa.VerifyData(data, Convert.FromBase64String(signatureElement.Value), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        return document;
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
                {
                    error = new LicenseError(9003, 0, "The signature is not valid.", ex);
                    return null;
                }
            }
            error = new LicenseError(9003, 0, "The signature does not match the author key.", null);
            return null;
        }
    }

    public abstract class SystemIdentifierAlgorithm
    {
        // The type written with each identifier in requests, licence files and certificates.
        public abstract string Name { get; }

        public abstract List<string> GetIdentifiers();

        public IEnumerable<XElement> ToXml()
        {
            return GetIdentifiers().Select(value => new XElement("SystemIdentifier", new XAttribute("Type", Name), new XAttribute("Value", value)));
        }

        // True when this type's identifiers in a signed document and this computer's have one in
        // common, or when neither has any.
        public bool Matches(XElement signedDocument)
        {
            List<string> licensed = signedDocument.Elements("SystemIdentifier")
                .Where(e => (string)e.Attribute("Type") == Name)
                .Select(e => (string)e.Attribute("Value"))
                .ToList();
            List<string> current = GetIdentifiers();
            return licensed.Count == 0 ? current.Count == 0 : licensed.Intersect(current).Any();
        }
    }

    public class NicIdentifierAlgorithm : SystemIdentifierAlgorithm
    {
        public override string Name => "Nic";

        public override List<string> GetIdentifiers()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(mac => mac.Trim('0').Length > 0)
                .Distinct()
                .ToList();
        }
    }

    public class ComputerNameIdentifierAlgorithm : SystemIdentifierAlgorithm
    {
        public override string Name => "ComputerName";

        public override List<string> GetIdentifiers()
        {
            return new List<string> { Environment.MachineName };
        }
    }

    public class UserNameIdentifierAlgorithm : SystemIdentifierAlgorithm
    {
        public override string Name => "UserName";

        public override List<string> GetIdentifiers()
        {
            return new List<string> { Environment.UserName };
        }
    }

    public class HardDiskVolumeSerialIdentifierAlgorithm : SystemIdentifierAlgorithm
    {
        const string UuidFolder = "/dev/disk/by-uuid";

        public override string Name => "HardDiskVolumeSerial";

        // Windows: the system volume's serial number. Elsewhere: the filesystem UUIDs, when listed.
        public override List<string> GetIdentifiers()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                uint serial, maxLength, flags;
                string root = Path.GetPathRoot(Environment.SystemDirectory);
                if (GetVolumeInformation(root, null, 0, out serial, out maxLength, out flags, null, 0))
                {
                    return new List<string> { serial.ToString("X8") };
                }
                return new List<string>();
            }
            if (Directory.Exists(UuidFolder))
            {
                return Directory.GetFileSystemEntries(UuidFolder).Select(Path.GetFileName).OrderBy(s => s).ToList();
            }
            return new List<string>();
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer, int fileSystemNameSize);
    }
}
