using System.Collections.Generic;
using OblaRo.Settings;

namespace OblaRo;

/// <summary>
/// The Windows program's edition: the retail product, with the retail SKU's online contact, help
/// links and updates, licensed through the licence providers this program holds.
/// </summary>
public sealed class WindowsSkuInfo : ISkuInfo
{
    public Sku Sku => Constants.RetailSku;

    public IReadOnlyList<Feature> Features { get; } =
    [
        Feature.Contact_Online,
        Feature.HelpLinks_OnlineDynamic,
        Feature.HelpLinks_OnlineStatic,
        Feature.Updates_Online,
        Feature.Licensing_Provider_OcLic,
        Feature.Licensing_Provider_SoloOffline,
        Feature.Licensing_Provider_SoloOnline,
        Feature.Licensing_Provider_OfflineEmergency,
    ];

    public string ProductName => "OblaRo";

    public string ProductNameSuffix => string.Empty;

    /// <summary>
    /// Leaves every setting as it is; this edition applies no defaults of its own.
    /// </summary>
    public void SetSkuDefaults(IAppSettings appSettings)
    {
    }
}
