/*
 * Builds licensing web-service and web-form client objects, each pointed at a fixed endpoint and
 * routed through the proxy from the injected proxy settings. Every Create method constructs its
 * client, sets its address, then calls InitializeWebServiceObject, which asks
 * InitializeProxyObject to resolve the proxy. If proxy resolution fails, the Create method returns
 * null instead of the client. InitializeProxyObject re-reads the settings' Host on every call and
 * rebuilds the shared connection information and cached proxy credentials.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Web.Services.Protocols;
using com.softwarekey.Client.Licensing;
using com.softwarekey.Client.Utils;
using OblaRo.Net;
using WebService = com.softwarekey.Client.WebService;
using Compatibility = com.softwarekey.Client.Compatibility;

namespace OblaRo.Windows.Licensing.SoftwareKey
{
    internal class SoloWebServiceHelper
    {
        /// <summary>
        /// Replaced by InitializeProxyObject whenever the proxy configuration changes; a non-null
        /// Proxy on it is how that method tells that a custom proxy was applied earlier.
        /// </summary>
        private InternetConnectionInformation m_ConnectionInformation;

        private LicenseError m_LastError = new LicenseError(0);
        private ICredentials m_ProxyAuthenticationCredentials = null;

        private string m_ProxyAddress = string.Empty;
        private readonly Settings.ProxySettings _proxySettings;

        private const string m_ManualRequestUrl = "https://secure.softwarekey.com/solo/customers/ManualRequest.aspx";
        private const string m_XmlActivationServiceUrl = "https://secure.softwarekey.com/solo/webservices/XmlActivationService.asmx";
        private const string m_XmlLicenseFileServiceUrl = "https://secure.softwarekey.com/solo/webservices/XmlLicenseFileService.asmx";
        private const string m_XmlLicenseServiceUrl = "https://secure.softwarekey.com/solo/webservices/XmlLicenseService.asmx";
        private const string m_XmlNetworkFloatingServiceUrl = "https://secure.softwarekey.com/solo/webservices/XmlNetworkFloatingService.asmx";

        private const string m_ConnectionTestServer = "https://secure.softwarekey.com";
        private const string m_PostEvalDataUrl = "https://secure.softwarekey.com/solo/products/trialsignup.asp";
        private const string m_GetLicenseStatusUrl = "https://secure.softwarekey.com/solo/customers/getlicensestatus.asp";
        private const string m_GetRegDataUrl = "https://secure.softwarekey.com/solo/customers/getregdata.asp";
        private const string m_GetTcDataUrl = "https://secure.softwarekey.com/solo/unlock/getcode.asp";
        private const string m_PostRegDataUrl = "https://secure.softwarekey.com/solo/postings/postregdata.asp";

        public SoloWebServiceHelper(Settings.ProxySettings proxySettings)
        {
            _proxySettings = proxySettings;
            // Initialize runs here so m_ConnectionInformation is non-null before any Create call
            // reads its Proxy.
            Initialize();
        }

        private void Initialize()
        {
            // Create a connection information object with the default proxy detected by the web services libraries.
            m_ConnectionInformation = new InternetConnectionInformation(m_XmlActivationServiceUrl);
        }

        /// <summary>
        /// Overload for web-form calls with the same contract as the SOAP overload: false when
        /// proxy setup fails, otherwise true. The proxy is assigned only if one was configured, so
        /// the object keeps its own default proxy.
        /// </summary>
        private bool InitializeWebServiceObject(WebService.WebFormCall wfc)
        {
            IWebProxy proxy = null;

            // Attempt to initialize the proxy, if one is specified.
            if (!InitializeProxyObject(out proxy))
            {
                return false;
            }

            // Assign the proxy information to the WebFormCall class object.
            if (proxy != null)
            {
                wfc.Proxy = proxy;
            }
            return true;
        }

        /// <summary>
        /// SOAP overload; ws.Proxy is set only when a proxy was resolved, so the protocol's default
        /// proxy stays in place otherwise.
        /// </summary>
        private bool InitializeWebServiceObject(SoapHttpClientProtocol ws)
        {
            IWebProxy proxy = null;

            // Attempt to initialize the proxy, if one is specified.
            if (!InitializeProxyObject(out proxy))
            {
                return false;
            }

            // Assign the proxy information to the web service object.
            if (proxy != null)
            {
                ws.Proxy = proxy;
            }
            return true;
        }

        /// <summary>
        /// Has three outcomes. No host and no earlier custom proxy keeps the system default. No
        /// host but an earlier custom proxy rebuilds the connection info back to the default. A
        /// host builds a proxy from the settings, wraps it in connection info for the test server
        /// with a 10000 timeout, and runs a test request. Returns false, leaving proxy null, if
        /// construction throws or the test request fails.
        /// </summary>
        private bool InitializeProxyObject(out IWebProxy proxy)
        {
            IWebProxy proxyObjectToUse;
            // Checked before the host is read, so a custom proxy applied on an earlier call can be
            // undone once the host has been cleared.
            var proxyObjectToUseIsConfigured = m_ConnectionInformation.Proxy != null;

            // Set the default proxy object type to null (default system proxy).
            proxy = null;

            // Read the configured proxy host.
            m_ProxyAddress = _proxySettings.Host;
            // A null or empty host counts as no proxy configured.
            var hasProxyAddress = !string.IsNullOrEmpty(m_ProxyAddress);

            // If no configured proxy, exit the method because the default proxy object isn't altered.
            if (!hasProxyAddress && !proxyObjectToUseIsConfigured)
            {
                m_ProxyAuthenticationCredentials = null;
                return true;
            }

            // If proxy is not specified, then reset so that the web services DLLs will use the IE
            // settings.
            else if (!hasProxyAddress)
            {
                m_ProxyAuthenticationCredentials = null;
                // Rebuilt with no proxy argument, as in Initialize, so the earlier custom proxy no
                // longer appears in m_ConnectionInformation.Proxy on the next call.
                m_ConnectionInformation = new InternetConnectionInformation(m_XmlActivationServiceUrl);
                return true;
            }

            // Set the proxy object to use based on the configured proxy settings.
            proxyObjectToUse = _proxySettings.ToWebProxy();

            // Initialize the connection information object with the proxy settings so that the
            // web methods will be executed through that proxy.
            try
            {
                // The connection info now targets the test server rather than the activation
                // service, so the test request below goes through the new proxy.
                m_ConnectionInformation = new InternetConnectionInformation(m_ConnectionTestServer,
                    10000, proxyObjectToUse);
                // Credentials come from the proxy built from settings, overwriting any value set
                // through ProxyAuthenticationCredentials.
                m_ProxyAuthenticationCredentials = m_ConnectionInformation.Proxy.Credentials;
            }
            catch (Exception)
            {
                return false;
            }

            // A failed test still leaves m_ConnectionInformation holding the new proxy, so a later
            // call with no host takes the reset path.
            if (!m_ConnectionInformation.RunTestRequest())
            {
                return false;
            }

            // Assign the proxy object to the provided reference argument.
            proxy = proxyObjectToUse;

            return true;
        }

        public InternetConnectionInformation ConnectionInformation
        {
            get
            {
                return m_ConnectionInformation;
            }
        }

        public LicenseError LastError
        {
            get
            {
                return m_LastError;
            }
        }

        public static string ManualRequestUrl
        {
            get
            {
                return m_ManualRequestUrl;
            }
        }

        /// <summary>
        /// A value set here lasts only until the next InitializeProxyObject call, which clears or
        /// replaces it.
        /// </summary>
        public ICredentials ProxyAuthenticationCredentials
        {
            get
            {
                return m_ProxyAuthenticationCredentials;
            }
            set
            {
                m_ProxyAuthenticationCredentials = value;
            }
        }

        /// <summary>
        /// Passes the manual request address to Process.Start, which opens it with the shell's
        /// default handler.
        /// </summary>
        public static void OpenManualRequestUrl()
        {
            Process.Start(m_ManualRequestUrl);
        }

        public void ResetProxyAuthenticationCredentials()
        {
            m_ProxyAuthenticationCredentials = null;
        }

        /// <summary>
        /// Each Create method returns a fresh client, or null when proxy setup fails, so callers
        /// must check for null before using the service.
        /// </summary>
        public WebService.XmlActivationService.XmlActivationService CreateXmlActivationServiceObject()
        {
            var ws = new WebService.XmlActivationService.XmlActivationService();
            ws.Url = m_XmlActivationServiceUrl;

            if (!InitializeWebServiceObject(ws))
            {
                return null;
            }
            return ws;
        }

        public WebService.XmlLicenseFileService.XmlLicenseFileService CreateXmlLicenseFileServiceObject()
        {
            var ws = new WebService.XmlLicenseFileService.XmlLicenseFileService();
            ws.Url = m_XmlLicenseFileServiceUrl;

            if (!InitializeWebServiceObject(ws))
            {
                return null;
            }
            return ws;
        }

        public WebService.XmlLicenseService.XmlLicenseService CreateXmlLicenseServiceObject()
        {
            var ws = new WebService.XmlLicenseService.XmlLicenseService();
            ws.Url = m_XmlLicenseServiceUrl;

            if (!InitializeWebServiceObject(ws))
            {
                return null;
            }
            return ws;
        }

        public WebService.XmlNetworkFloatingService.XmlNetworkFloatingService CreateXmlNetworkFloatingServiceObject()
        {
            var ws = new WebService.XmlNetworkFloatingService.XmlNetworkFloatingService();
            ws.Url = m_XmlNetworkFloatingServiceUrl;

            if (!InitializeWebServiceObject(ws))
            {
                return null;
            }
            return ws;
        }

        /// <summary>
        /// Web-form clients take their address through the constructor rather than a Url property,
        /// then get the same proxy setup.
        /// </summary>
        public Compatibility.ProtectionPLUS4.GetLicenseStatus CreateGetLicenseStatusObject()
        {
            var wfc = new Compatibility.ProtectionPLUS4.GetLicenseStatus(m_GetLicenseStatusUrl);

            if (!InitializeWebServiceObject(wfc))
            {
                return null;
            }
            return wfc;
        }

        public Compatibility.ProtectionPLUS4.GetRegData CreateGetRegDataObject()
        {
            var wfc = new Compatibility.ProtectionPLUS4.GetRegData(m_GetRegDataUrl);

            if (!InitializeWebServiceObject(wfc))
            {
                return null;
            }
            return wfc;
        }

        public Compatibility.ProtectionPLUS4.GetTcData CreateGetTcDataObject()
        {
            var wfc = new Compatibility.ProtectionPLUS4.GetTcData(m_GetTcDataUrl);

            if (!InitializeWebServiceObject(wfc))
            {
                return null;
            }
            return wfc;
        }

        public Compatibility.ProtectionPLUS4.PostEvalData CreatePostEvalDataObject()
        {
            var wfc = new Compatibility.ProtectionPLUS4.PostEvalData(m_PostEvalDataUrl);

            if (!InitializeWebServiceObject(wfc))
            {
                return null;
            }
            return wfc;
        }

        public Compatibility.ProtectionPLUS4.PostRegData CreatePostRegDataObject()
        {
            var wfc = new Compatibility.ProtectionPLUS4.PostRegData(m_PostRegDataUrl);

            if (!InitializeWebServiceObject(wfc))
            {
                return null;
            }
            return wfc;
        }
    }
}
