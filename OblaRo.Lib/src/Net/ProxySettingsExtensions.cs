/*
 * Turns proxy settings into a WebProxy. Host and port are joined into an address, the host is
 * lowercased with slashes trimmed from both ends, and http is prefixed when no scheme is given.
 * Credentials are attached only when both username and password are non-blank, and the domain is
 * included only when one is set.
 */
#nullable enable annotations

using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Web;

using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Settings;

#nullable restore

namespace OblaRo.Net;

public static class ProxySettingsExtensions
{
    /// <summary>
    /// Converts <see cref="ProxySettings"/> to an <see cref="IWebProxy"/>.
    /// Returns <c>null</c> when no proxy host or port is configured.
    /// </summary>
    public static IWebProxy? ToWebProxy(this ProxySettings p)
    {
        var host = p.Host;
        var port = p.Port;

        // A missing host or a port of zero or less means no proxy is used.
        if (string.IsNullOrEmpty(host) || port <= 0) return null;

        var wp  = new WebProxy();
        var url = $"{host.ToLower().Trim('/')}:{port}";

        if (!url.StartsWith("http://") && !url.StartsWith("https://"))
            url = "http://" + url;

        wp.Address = new Uri(url);

        if (!string.IsNullOrWhiteSpace(p.Username) && !string.IsNullOrWhiteSpace(p.Password))
        {
            wp.Credentials = string.IsNullOrWhiteSpace(p.Domain)
                ? new NetworkCredential(p.Username!, p.Password!)
                : new NetworkCredential(p.Username!, p.Password!, p.Domain);
        }

        return wp;
    }
}
