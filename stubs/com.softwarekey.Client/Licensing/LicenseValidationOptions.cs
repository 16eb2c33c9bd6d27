// Stand-in for the SoftwareKey licensing client (not served by the package registry).
namespace com.softwarekey.Client.Licensing
{
    /// <summary>Options of a licence validation.</summary>
    [System.Flags]
    public enum ValidationOptions
    {
        None = 0,
    }

    /// <summary>
    /// How a licence is validated and how often it must be refreshed from the licence server.
    /// Options made by the application (not read from a licence) have the ID 0.
    /// </summary>
    public class LicenseValidationOptions
    {
        public LicenseValidationOptions(ValidationOptions options, string systemDateTimeServer,
            bool refreshLicenseAlwaysRequired, int refreshLicenseAttemptFrequency,
            int refreshLicenseRequireFrequency, int refreshLicenseRequireWarningPeriod)
        {
            Options = options;
            SystemDateTimeServer = systemDateTimeServer;
            RefreshLicenseAlwaysRequired = refreshLicenseAlwaysRequired;
            RefreshLicenseAttemptFrequency = refreshLicenseAttemptFrequency;
            RefreshLicenseRequireFrequency = refreshLicenseRequireFrequency;
            RefreshLicenseRequireWarningPeriod = refreshLicenseRequireWarningPeriod;
        }

        public int LicenseValidationOptionID { get; }

        public ValidationOptions Options { get; }

        public string SystemDateTimeServer { get; }

        public bool RefreshLicenseAlwaysRequired { get; }

        public int RefreshLicenseAttemptFrequency { get; }

        public int RefreshLicenseRequireFrequency { get; }

        public int RefreshLicenseRequireWarningPeriod { get; }
    }
}
