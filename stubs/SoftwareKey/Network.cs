// Stand-in for the Protection PLUS client library (not the real library): floating-licence network
// sessions. Opening, polling and closing a session go to the service proxy, which refuses every
// request without network traffic, so each answers false with error 9101 naming the server's host.
// Session certificates are read from their file and verified with the author key; no existing
// certificate verifies (see Licensing.cs), so a session never has one and never validates.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using com.softwarekey.Client.WebService.XmlNetworkFloatingService;

namespace com.softwarekey.Client.Licensing.Network
{
    public class NetworkSessionCertificate
    {
        // The two flags are taken as the callers pass them (true, true); the certificate is read
        // and verified the same way whatever they are.
        public NetworkSessionCertificate(AuthorEncryptionKey key, string path, bool option1, bool option2)
        {
            string xml;
            try
            {
                xml = File.ReadAllText(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                LastError = new LicenseError(9001, 0, "The session certificate can't be read.", ex);
                return;
            }
            Read(key, xml);
        }

        internal NetworkSessionCertificate(AuthorEncryptionKey key, string xml)
        {
            Read(key, xml);
        }

        public string SessionID { get; private set; } = "";
        public DateTime AllocatedDate { get; private set; }
        public DateTime AllocatedUntilDate { get; private set; }
        public DateTime LastPollDate { get; private set; }

        // The signed certificate as read, for saving.
        public string Xml { get; private set; }

        internal XElement Document { get; private set; }
        internal LicenseError LastError { get; private set; }

        void Read(AuthorEncryptionKey key, string xml)
        {
            LicenseError error;
            XElement document = key.Verify(xml, out error);
            if (document == null)
            {
                LastError = error;
                return;
            }
            try
            {
                SessionID = (string)document.Element("SessionID") ?? "";
                AllocatedDate = UtcDate(document, "AllocatedDate");
                AllocatedUntilDate = UtcDate(document, "AllocatedUntilDate");
                LastPollDate = UtcDate(document, "LastPollDate");
            }
            catch (FormatException ex)
            {
                LastError = new LicenseError(9001, 0, "The session certificate is not valid.", ex);
                return;
            }
            Document = document;
            Xml = xml;
        }

        static DateTime UtcDate(XElement document, string name)
        {
            string text = (string)document.Element(name);
            return text == null ? DateTime.MinValue : XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.Utc);
        }
    }

    public class NetworkSession
    {
        readonly AuthorEncryptionKey key;
        readonly string certificatePath;

        // The two flags are taken as the callers pass them (true, true); no request leaves the
        // stand-in, so they change nothing. With loadCertificate the session resumes from the
        // certificate file, which must verify.
        public NetworkSession(AuthorEncryptionKey key, bool option1, bool option2, List<SystemIdentifierAlgorithm> identifierAlgorithms,
            string certificatePath, bool loadCertificate)
        {
            this.key = key;
            this.certificatePath = certificatePath;
            IdentifierAlgorithms = identifierAlgorithms;
            if (loadCertificate && File.Exists(certificatePath))
            {
                NetworkSessionCertificate certificate = new NetworkSessionCertificate(key, certificatePath, true, true);
                LastError = certificate.LastError;
                Certificate = certificate.LastError == null ? certificate : null;
            }
        }

        public NetworkSessionCertificate Certificate { get; private set; }
        public LicenseError LastError { get; private set; }

        internal List<SystemIdentifierAlgorithm> IdentifierAlgorithms { get; }

        public bool OpenSession(int licenseID, string password, string installationName, XmlNetworkFloatingService service)
        {
            XElement request = new XElement("OpenSession",
                new XElement("LicenseID", licenseID),
                new XElement("Password", password),
                new XElement("InstallationName", installationName),
                IdentifierAlgorithms.SelectMany(a => a.ToXml()));
            return Send(service, () => service.OpenSession(request.ToString()), true);
        }

        public bool PollSession(XmlNetworkFloatingService service)
        {
            return Send(service, () => service.PollSession(SessionRequest("PollSession")), true);
        }

        public bool CloseSession(XmlNetworkFloatingService service)
        {
            return Send(service, () => service.CloseSession(SessionRequest("CloseSession")), false);
        }

        // Forgets the session and deletes its certificate file.
        public void ClearSession()
        {
            Certificate = null;
            if (File.Exists(certificatePath))
            {
                File.Delete(certificatePath);
            }
        }

        string SessionRequest(string name)
        {
            return new XElement(name, new XElement("SessionID", Certificate == null ? "" : Certificate.SessionID)).ToString();
        }

        // A refused request (or no service) is error 9101. An answer to an open or poll is a new
        // signed certificate, which must verify.
        bool Send(XmlNetworkFloatingService service, Func<string> request, bool certificateExpected)
        {
            LastError = null;
            if (service == null)
            {
                LastError = new LicenseError(9101, 0, "There is no license server service.", null);
                return false;
            }
            string response;
            try
            {
                response = request();
            }
            catch (WebException ex)
            {
                LastError = new LicenseError(9101, 0, "The license server can't be reached.", ex);
                return false;
            }
            if (!certificateExpected)
            {
                return true;
            }
            NetworkSessionCertificate certificate = new NetworkSessionCertificate(key, response);
            if (certificate.LastError != null)
            {
                LastError = certificate.LastError;
                return false;
            }
            Certificate = certificate;
            return true;
        }
    }

    public class NetworkSessionValidation
    {
        readonly NetworkSession session;
        readonly NetworkSessionCertificate certificate;
        readonly List<SystemIdentifierAlgorithm> identifierAlgorithms;

        // A null certificate or identifier list means the session's own.
        public NetworkSessionValidation(NetworkSession session, NetworkSessionCertificate certificate,
            List<SystemIdentifierAlgorithm> identifierAlgorithms)
        {
            this.session = session;
            this.certificate = certificate;
            this.identifierAlgorithms = identifierAlgorithms;
        }

        public LicenseError LastError { get; private set; }

        // The certificate must be there and verified, name this computer, and be within its dates.
        public bool Validate()
        {
            LastError = null;
            NetworkSessionCertificate checkedCertificate = certificate ?? session.Certificate;
            if (checkedCertificate == null)
            {
                LastError = new LicenseError(9300, 0, "There is no verified session certificate.", null);
                return false;
            }
            if (checkedCertificate.LastError != null)
            {
                LastError = checkedCertificate.LastError;
                return false;
            }
            foreach (SystemIdentifierAlgorithm algorithm in identifierAlgorithms ?? session.IdentifierAlgorithms)
            {
                if (!algorithm.Matches(checkedCertificate.Document))
                {
                    LastError = new LicenseError(9400, 0, "The session certificate is for another computer (" + algorithm.Name + ").", null);
                    return false;
                }
            }
            DateTime now = DateTime.UtcNow;
            if (now < checkedCertificate.AllocatedDate || now < checkedCertificate.LastPollDate || now > checkedCertificate.AllocatedUntilDate)
            {
                LastError = new LicenseError(9301, 0, "The session's allocated or poll dates have passed.", null);
                return false;
            }
            return true;
        }
    }
}
