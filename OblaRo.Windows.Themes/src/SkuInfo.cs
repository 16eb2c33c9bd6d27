/*
 * Supplies a fixed SKU, a one-item feature list and product naming through ISkuInfo; none of these
 * values change at run time.
 */
using System.Collections.Generic;
using OblaRo.Settings;

namespace OblaRo;

public sealed class SkuInfo : ISkuInfo
{
    /// <summary>
    /// Leaves the settings untouched, so no SKU defaults get applied.
    /// </summary>
    public void SetSkuDefaults(IAppSettings appSettings)
    {
    }

    public Sku Sku => Sku.MacOS_Final;

    public IReadOnlyList<Feature> Features { get; } =
    [
        Feature.ActiveCase,
    ];

    public string ProductName => "Placeholder";
    public string ProductNameSuffix => "_Placeholder";
}
