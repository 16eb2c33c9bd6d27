// Stand-in for the SoftwareKey licensing client (not served by the package registry).
using System.Net;

namespace com.softwarekey.Client.WebService
{
    /// <summary>
    /// A client of one of the licensing server's XML web services: its address and proxy. The
    /// stand-in's clients send no request.
    /// </summary>
    public abstract class XmlWebService
    {
        public string Url { get; set; }

        public IWebProxy Proxy { get; set; }
    }
}

namespace com.softwarekey.Client.WebService.XmlActivationService
{
    /// <summary>The client of the licensing server's activation service.</summary>
    public class XmlActivationService : XmlWebService
    {
    }
}

namespace com.softwarekey.Client.WebService.XmlLicenseFileService
{
    /// <summary>The client of the licensing server's licence file service.</summary>
    public class XmlLicenseFileService : XmlWebService
    {
    }
}
