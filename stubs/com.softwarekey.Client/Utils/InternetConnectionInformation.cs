// Stand-in for the SoftwareKey licensing client (not served by the package registry).
using System;
using System.Net;

namespace com.softwarekey.Client.Utils
{
    /// <summary>
    /// How the licensing client would connect to a server: the address, the timeout and the proxy.
    /// The stand-in never connects: it makes no request, so its test request always fails.
    /// </summary>
    public class InternetConnectionInformation
    {
        private const int DefaultTimeoutMilliseconds = 100000;

        /// <summary>
        /// Connection information for <paramref name="url"/> through the system's default proxy,
        /// if the system sends that address through one.
        /// </summary>
        public InternetConnectionInformation(string url)
            : this(url, DefaultTimeoutMilliseconds, GetSystemProxyFor(url))
        {
        }

        public InternetConnectionInformation(string url, int timeoutMilliseconds, IWebProxy proxy)
        {
            Url = url;
            TimeoutMilliseconds = timeoutMilliseconds;
            Proxy = proxy;
        }

        public string Url { get; }

        public int TimeoutMilliseconds { get; }

        /// <summary>Gets the proxy to connect through; null for a direct connection.</summary>
        public IWebProxy Proxy { get; }

        /// <summary>
        /// Tests the connection. The stand-in sends nothing to the licensing server, so the test
        /// fails.
        /// </summary>
        public bool RunTestRequest() => false;

        private static IWebProxy GetSystemProxyFor(string url)
        {
            var proxy = WebRequest.DefaultWebProxy;
            if (proxy is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return null;

            return proxy.IsBypassed(uri) || proxy.GetProxy(uri) == uri ? null : proxy;
        }
    }
}
