namespace OblaRo.Settings;

public class LicenseSettings : Settings<LicenseSettings>
{
    public ProxySettings Proxy { get; } = new();

    public override void SetDefaults()
    {
        Proxy.SetDefaults();
    }

    public override void CopyTo(LicenseSettings destination, bool deepCopy = false)
    {
        // Proxy is get-only, so values are copied into the destination's own instance rather than
        // the object being shared.
        Proxy.CopyTo(destination.Proxy);
    }
}
