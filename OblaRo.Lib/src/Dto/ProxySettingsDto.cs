/*
 * Converts proxy host, port, credentials and domain to and from XML. CopyTo treats null and empty
 * strings as absent, and it copies the port only when TryGetValue succeeds.
 */
using System.Xml.Serialization;

using OblaRo.Settings;

namespace OblaRo.Dto;

[XmlType(nameof(ProxySettings))]
public class ProxySettingsDto : DataTransferObject<ProxySettings>
{
    public ProxySettingsDto() { }

    public ProxySettingsDto(ProxySettings s)
    {
        Host = s.Host;
        Port = Create(s.Port);
        Username = s.Username;
        Password = s.Password;
        Domain = s.Domain;
    }

    public override void CopyTo(ProxySettings destination, bool deepCopy = false)
    {
        // Because an empty string is skipped, a DTO can set these text fields but cannot clear
        // them. A saved empty Host leaves the destination's Host unchanged.
        if (!string.IsNullOrEmpty(Host))
        {
            destination.Host = Host;
        }
        // The port follows the ValueDto rule instead of the string check, so a stored value is
        // copied even when the other fields are empty.
        if (Port.TryGetValue(out var port))
        {
            destination.Port = port;
        }
        if (!string.IsNullOrEmpty(Username))
        {
            destination.Username = Username;
        }
        if (!string.IsNullOrEmpty(Password))
        {
            destination.Password = Password;
        }
        if (!string.IsNullOrEmpty(Domain))
        {
            destination.Domain = Domain;
        }
    }

    public string? Host { get; set; } 
    public ValueDto<int> Port { get; set; } 
    public string? Username { get; set; } 
    public string? Password { get; set; } 
    public string? Domain { get; set; } 
}
