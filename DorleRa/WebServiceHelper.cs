/*
 * Creates the two client service objects, each pointed at the licence server's base address
 * followed by the service's name. Both methods catch any exception during construction and return
 * null, which RequestLicense turns into error 9101.
 */
using System;

using com.softwarekey.Client.WebService.XmlLicenseFileService;
using com.softwarekey.Client.WebService.XmlNetworkFloatingService;

namespace DorleRa
{
    /// <summary>
    /// Service objects for DorleRa's licence server. A null return means the service could not
    /// be made, and DMLicense counts its offline days.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
    class WebServiceHelper
    {
        /// <summary>
        /// The base address ends in a slash, so each service name is appended directly.
        /// </summary>
        const string sServerUrl = "https://dorlera.softwarekey.com/";

        public XmlLicenseFileService CreateXmlLicenseFileServiceObject()
        {
            try
            {
                XmlLicenseFileService oService = new XmlLicenseFileService();
                // The licence file service lives at the base address followed by
                // "XmlLicenseFileService".
                oService.Url = sServerUrl + "XmlLicenseFileService";
                return oService;
            }
            catch (Exception)
            {
                // Any failure, not only a network one, becomes null.
                return null;
            }
        }

        public XmlNetworkFloatingService CreateXmlNetworkFloatingServiceObject()
        {
            try
            {
                XmlNetworkFloatingService oService = new XmlNetworkFloatingService();
                oService.Url = sServerUrl + "XmlNetworkFloatingService";
                return oService;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
