// Stand-in for the Protection PLUS client library (not the real library): the licence server's
// service proxies. The server can't be had, so every request is refused at once, without network
// traffic, with the WebException of a server that can't be reached, naming the host of Url.
using System;
using System.Net;

namespace com.softwarekey.Client.WebService
{
    public abstract class WebServiceProxy
    {
        public string Url { get; set; }

        protected string Send(string request)
        {
            Uri uri;
            string host = Uri.TryCreate(Url, UriKind.Absolute, out uri) ? uri.Host : Url;
            throw new WebException("Unable to connect to the remote server (" + host + ").", WebExceptionStatus.ConnectFailure);
        }
    }
}

namespace com.softwarekey.Client.WebService.XmlLicenseFileService
{
    public class XmlLicenseFileService : WebServiceProxy
    {
        // Activation and refresh: the answer would be a signed licence file.
        public string Activate(string request)
        {
            return Send(request);
        }

        public string Refresh(string request)
        {
            return Send(request);
        }
    }
}

namespace com.softwarekey.Client.WebService.XmlNetworkFloatingService
{
    public class XmlNetworkFloatingService : WebServiceProxy
    {
        // Open and poll: the answer would be a signed session certificate.
        public string OpenSession(string request)
        {
            return Send(request);
        }

        public string PollSession(string request)
        {
            return Send(request);
        }

        public string CloseSession(string request)
        {
            return Send(request);
        }
    }
}
