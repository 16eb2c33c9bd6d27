/*
 * The ways a license can be activated; None is zero, the default.
 */
namespace OblaRo.Licensing
{
    public enum LicenseActivationMethod
    {
        None = 0,
        Emergency,
        SoloOnline,
        SoloOfflineCodes,
        Oc30Key,
        OcLicFile
    }
}
