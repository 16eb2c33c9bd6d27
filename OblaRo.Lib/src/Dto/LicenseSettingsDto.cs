/*
 * Wraps license settings, which here hold only proxy settings, for XML. Copying back hands the
 * work to ProxySettingsDto.
 */
using System.Xml.Serialization;

using OblaRo.Settings;

namespace OblaRo.Dto;

[XmlType(nameof(LicenseSettings))]
public class LicenseSettingsDto : DataTransferObject<LicenseSettings>
{
    public LicenseSettingsDto() { }

    public LicenseSettingsDto(LicenseSettings s)
    {
        Proxy = new ProxySettingsDto(s.Proxy);
    }

    public override void CopyTo(LicenseSettings destination, bool deepCopy = false)
    {
        // When no Proxy element was stored, the destination's proxy settings stay as they are. The
        // deepCopy flag is passed on.
        if (Proxy is not null)
        {
            Proxy.CopyTo(destination.Proxy, deepCopy);
        }
    }

    public ProxySettingsDto? Proxy { get; set; } 
}
