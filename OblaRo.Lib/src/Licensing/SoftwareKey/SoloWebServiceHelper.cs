/*
 * Creates activation and license-file web service clients pointed at URLs from the license
 * settings and fitted with a proxy when one is configured. Both Create methods go through
 * InitializeWebServiceObject, which asks InitializeProxyObject for a proxy; that call also
 * replaces the shared connection information and proxy credentials fields. A failed proxy setup
 * makes the Create method return null instead of a client.
 */
using com.softwarekey.Client.Licensing;
using com.softwarekey.Client.Utils;
using com.softwarekey.Client.WebService;
using com.softwarekey.Client.WebService.XmlActivationService;
using com.softwarekey.Client.WebService.XmlLicenseFileService;
using OblaRo.Web;
using System;
using System.Net;
using LibSettings = OblaRo.Settings;
using OblaRo.Net;

namespace OblaRo.Licensing.SoftwareKey
{
    /// <summary>
    /// Provides a convenient wrapper around the XmlActivationService and XmlLicenseFileService
    /// web service objects.  This class manages the connection information related to
    /// accessing the web service classes.
    /// </summary>
    internal class SoloWebServiceHelper
    {
        #region Private Fields

        /// <summary>
        /// Replaced by InitializeProxyObject on each client creation, so it reflects the latest
        /// proxy setup.
        /// </summary>
        private InternetConnectionInformation m_ConnectionInformation;
        private ICredentials m_ProxyAuthenticationCredentials;

        private readonly LibSettings.ProxySettings _proxySettings;
        private readonly string m_XmlActivationServiceUrl;
        private readonly string m_XmlLicenseFileServiceUrl;
        private readonly string m_ConnectionTestServer;

        #endregion Private Fields

        #region Private Fields/Properties

        private LicenseError m_LastError = new LicenseError( 0 );
        private string m_ProxyAddress = string.Empty;
        #endregion Private Fields/Properties

        #region Constructors

        public SoloWebServiceHelper( LibSettings.LicenseSettings settings )
        {
            // The service addresses come from the licence settings.
            _proxySettings = settings.Proxy;
            m_XmlActivationServiceUrl = settings.ActivationServiceUrl;
            m_XmlLicenseFileServiceUrl = settings.LicenseFileServiceUrl;
            m_ConnectionTestServer = settings.ConnectionTestUrl;

            Initialize();
        }

        #endregion Constructors

        #region Private Methods

        private void Initialize()
        {
            m_ConnectionInformation = new InternetConnectionInformation( m_XmlActivationServiceUrl );
        }

        /// <summary>
        /// False only when proxy setup fails; a null proxy leaves the service's own proxy setting
        /// untouched.
        /// </summary>
        private bool InitializeWebServiceObject( ref XmlWebService ws )
        {
            bool ret;

            System.Net.IWebProxy proxy = null;
            ret = InitializeProxyObject( out proxy );
            if ( !ret )
            {
                return false;
            }
            if ( proxy != null )
            {
                ws.Proxy = proxy;
            }
            return true;
        }

        /// <summary>
        /// Three cases: no host override and no default proxy returns true with no proxy; a default
        /// proxy without override rebuilds connection information for the activation URL and
        /// returns true with no proxy; a host override tests the settings proxy against the test
        /// server and hands it out only if that request succeeds.
        /// </summary>
        private bool InitializeProxyObject( out IWebProxy proxy )
        {
            bool ret = false;
            proxy = null;

            IWebProxy activationProxy = m_ConnectionInformation?.Proxy;

            m_ProxyAddress = _proxySettings.Host;

            bool hasAddressOverride = !string.IsNullOrEmpty(m_ProxyAddress);
            bool hasDefaultProxy = activationProxy is not null;

            if ( !hasAddressOverride && !hasDefaultProxy )
            {
                m_ProxyAuthenticationCredentials = null;
                return true;
            }

            if ( !hasAddressOverride )
            {
                m_ProxyAuthenticationCredentials = null;
                m_ConnectionInformation = new InternetConnectionInformation(
                        m_XmlActivationServiceUrl );
                return true;
            }

            IWebProxy candidateProxy = _proxySettings.ToWebProxy();

            // The catch also covers reading the credentials, so any exception there turns into a
            // false result.
            try
            {
                m_ConnectionInformation = new InternetConnectionInformation(
                        m_ConnectionTestServer,
                        10000,
                        candidateProxy );
                m_ProxyAuthenticationCredentials = m_ConnectionInformation.Proxy.Credentials;
            }
            catch ( Exception )
            {
                return false;
            }

            // The proxy is handed out only after this live request succeeds.
            ret = m_ConnectionInformation.RunTestRequest();

            if ( ret )
            {
                proxy = candidateProxy;
                return true;
            }

            return false;
        }

        #endregion Private Methods

        #region Public Properties

        /// <summary>
        /// Gets the last license error encountered.  This property is not thread safe.
        /// </summary>
        public LicenseError LastError => m_LastError;

        #endregion

        #region Public Methods

        /// <summary>
        /// Helps create an instance of the activation service XmlWebService object.
        /// </summary>
        /// <returns>An instance of the activation service XmlWebService object.</returns>
        public XmlActivationService CreateXmlActivationServiceObject()        
        {
            XmlWebService ws = new XmlActivationService
            {
                Url = m_XmlActivationServiceUrl,
            };

            // Returns null rather than a client without the configured proxy; the cast below holds
            // because ws was created as this type.
            if ( !InitializeWebServiceObject( ref ws ) )
            {
                return null;
            }

            return (XmlActivationService)ws;
        }

        /// <summary>
        /// Helps create an instance of the licensing service XmlWebService object.
        /// </summary>
        /// <returns>An instance of the licensing service XmlWebService object.</returns>
        public XmlLicenseFileService CreateXmlLicenseFileServiceObject()
        {
            XmlWebService ws = new XmlLicenseFileService
            {
                Url = m_XmlLicenseFileServiceUrl,
            };

            if ( !InitializeWebServiceObject( ref ws ) )
            {
                return null;
            }

            return (XmlLicenseFileService)ws;
        }

        #endregion Public Methods
    }
}
