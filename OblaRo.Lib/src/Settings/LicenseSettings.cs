namespace OblaRo.Settings;

public class LicenseSettings : Settings<LicenseSettings>
{
    private string _webApiUrl = DefaultWebApiUrl;
    private string _activationServiceUrl = DefaultActivationServiceUrl;
    private string _licenseFileServiceUrl = DefaultLicenseFileServiceUrl;
    private string _connectionTestUrl = DefaultConnectionTestUrl;
    private string _creditsApiUrl = DefaultCreditsApiUrl;

    // The addresses the licensing and store code named; settings may point them elsewhere.
    public const string DefaultWebApiUrl = "https://api.store-backend.example";
    public const string DefaultActivationServiceUrl = "https://secure.softwarekey.com/solo/webservices/XmlActivationService.asmx";
    public const string DefaultLicenseFileServiceUrl = "https://secure.softwarekey.com/solo/webservices/XmlLicenseFileService.asmx";
    public const string DefaultConnectionTestUrl = "https://secure.softwarekey.com";
    public const string DefaultCreditsApiUrl = "https://credits-api.example";

    public ProxySettings Proxy { get; } = new();

    /// <summary>
    /// The store's web API (catalog, wallet, checkout); also the issuer of its activation tokens.
    /// </summary>
    public string WebApiUrl
    {
        get => _webApiUrl;
        set => Notifier.SetProperty(ref _webApiUrl, value);
    }

    public string ActivationServiceUrl
    {
        get => _activationServiceUrl;
        set => Notifier.SetProperty(ref _activationServiceUrl, value);
    }

    public string LicenseFileServiceUrl
    {
        get => _licenseFileServiceUrl;
        set => Notifier.SetProperty(ref _licenseFileServiceUrl, value);
    }

    /// <summary>
    /// The address a proxy is tested against before the licence services are used through it.
    /// </summary>
    public string ConnectionTestUrl
    {
        get => _connectionTestUrl;
        set => Notifier.SetProperty(ref _connectionTestUrl, value);
    }

    /// <summary>
    /// The credits ledger's web API.
    /// </summary>
    public string CreditsApiUrl
    {
        get => _creditsApiUrl;
        set => Notifier.SetProperty(ref _creditsApiUrl, value);
    }

    public override void SetDefaults()
    {
        Proxy.SetDefaults();
        WebApiUrl = DefaultWebApiUrl;
        ActivationServiceUrl = DefaultActivationServiceUrl;
        LicenseFileServiceUrl = DefaultLicenseFileServiceUrl;
        ConnectionTestUrl = DefaultConnectionTestUrl;
        CreditsApiUrl = DefaultCreditsApiUrl;
    }

    public override void CopyTo(LicenseSettings destination, bool deepCopy = false)
    {
        // Proxy is get-only, so values are copied into the destination's own instance rather than
        // the object being shared.
        Proxy.CopyTo(destination.Proxy);
        destination.WebApiUrl = WebApiUrl;
        destination.ActivationServiceUrl = ActivationServiceUrl;
        destination.LicenseFileServiceUrl = LicenseFileServiceUrl;
        destination.ConnectionTestUrl = ConnectionTestUrl;
        destination.CreditsApiUrl = CreditsApiUrl;
    }
}
