using OblaRo.Settings;

namespace OblaRo;

/// <summary>
/// The edition of the product this build is: its name, the features it has and its default
/// settings.
/// </summary>
public interface ISkuInfo
{
    Sku Sku { get; }

    IReadOnlyList<Feature> Features { get; }

    string ProductName { get; }

    string ProductNameSuffix { get; }

    void SetSkuDefaults(IAppSettings appSettings);
}
