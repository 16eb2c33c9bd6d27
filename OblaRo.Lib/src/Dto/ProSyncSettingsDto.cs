/*
 * Carries the wallet license key between ProSyncSettings and XML. CopyTo replaces the
 * destination's key only when the StringDto's TryGetValue reports a value, so a missing element
 * keeps the current key.
 */
using System.Xml.Serialization;
using OblaRo.Settings;

namespace OblaRo.Dto;

[XmlType("ProSyncSettings")]
public class ProSyncSettingsDto : DataTransferObject<ProSyncSettings>
{
    #region [ Constructors ]

    public ProSyncSettingsDto() { }

    public ProSyncSettingsDto(ProSyncSettings s)
    {
        WalletLicenseKey = Dto.Create(s.WalletLicenseKey);
    }

    #endregion
    #region [ Overrides ]

    public override void CopyTo(ProSyncSettings destination, bool deepCopy = false)
    {
        if(WalletLicenseKey.TryGetValue(out var walletLicenseKey))
            destination.WalletLicenseKey = walletLicenseKey;
    }

    #endregion

    public StringDto WalletLicenseKey { get; set; }
}
