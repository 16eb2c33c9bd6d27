// Stand-in for the SoftwareKey licensing client (not served by the package registry).
using System;
using System.Collections.Generic;

namespace com.softwarekey.Client.Licensing
{
    /// <summary>
    /// A licence of the licensing client. The stand-in holds no licence data: nothing in it can
    /// activate or validate a licence. A licence starts with no error; each call that needs the
    /// licence server fails with the error of a client that cannot reach it.
    /// </summary>
    public class License
    {
        /// <summary>Gets or sets the last error met by this licence.</summary>
        public LicenseError LastError { get; set; } = new LicenseError(0);

        /// <summary>The licence's ID; 0, as the stand-in holds no licence.</summary>
        public int LicenseID { get; }

        /// <summary>The password the licence was activated with; none, as the stand-in holds no licence.</summary>
        public string ActivationPassword { get; } = string.Empty;

        /// <summary>The date the licence ends; none, as the stand-in holds no licence.</summary>
        public DateTime EffectiveEndDate { get; } = DateTime.MinValue;

        /// <summary>The date the licence server last signed the licence; never, as the stand-in holds no licence.</summary>
        public DateTime SignatureDate { get; } = DateTime.MinValue;

        /// <summary>The ID of this installation's activation; none, as the stand-in holds no licence.</summary>
        public string InstallationID { get; } = string.Empty;

        /// <summary>The trigger code the licence was made with; 0 (none), as the stand-in holds no licence.</summary>
        public int TriggerCode { get; }

        /// <summary>The product the licence is for; unnamed, as the stand-in holds no licence.</summary>
        public LicenseProduct Product { get; } = new LicenseProduct();

        /// <summary>The product option the licence is for; unnamed, as the stand-in holds no licence.</summary>
        public LicenseProductOption ProductOption { get; } = new LicenseProductOption();

        /// <summary>The licence's own validation options; those of no licence (ID 0).</summary>
        public LicenseValidationOptions LicenseValidationOptions { get; } =
            new LicenseValidationOptions(ValidationOptions.None, string.Empty, false, 0, 0, 0);

        /// <summary>The identifiers of the system the licence was activated on; none.</summary>
        public List<SystemIdentifier> AuthorizedIdentifiers { get; } = new List<SystemIdentifier>();

        /// <summary>The identifiers of this system, read when first asked for.</summary>
        public List<SystemIdentifier> CurrentIdentifiers => _currentIdentifiers ??= SystemIdentifier.ReadCurrent();

        /// <summary>
        /// Reads a licence file. The stand-in cannot read the licence server's files, so no file
        /// loads.
        /// </summary>
        public bool LoadFile(string path) => false;

        /// <summary>Validates the licence; the stand-in holds none, so validation fails.</summary>
        public bool Validate() => false;

        /// <summary>
        /// Activates the licence with the licence server; the stand-in never reaches the server.
        /// </summary>
        public bool ActivateOnline(int licenseId, string password) => ServerUnreachable();

        /// <summary>
        /// Releases the licence's activation with the licence server; the stand-in never reaches
        /// the server.
        /// </summary>
        public bool DeactivateOnline() => ServerUnreachable();

        /// <summary>
        /// Activates the licence with the response codes the licence server gave for the request
        /// codes; the stand-in checks no code, so nothing activates.
        /// </summary>
        public bool Activate(int licenseId, string password, int requestCode1, int requestCode2, int responseCode1, int responseCode2) => false;

        /// <summary>Removes the licence written here; the stand-in writes none, so nothing is removed.</summary>
        public bool RemoveLicense() => false;

        private List<SystemIdentifier> _currentIdentifiers;

        private bool ServerUnreachable()
        {
            LastError = new LicenseError(LicenseError.ServerUnreachable);
            return false;
        }
    }

    /// <summary>A product of the licence server.</summary>
    public class LicenseProduct
    {
        public string ProductName { get; } = string.Empty;
    }

    /// <summary>A product option of the licence server: the kind of licence it issues.</summary>
    public class LicenseProductOption
    {
        public enum ProductOptionType
        {
            DownloadableLicenseWithTriggerCodeValidation,
            VolumeLicense,
        }

        public string OptionName { get; } = string.Empty;

        public ProductOptionType OptionType { get; }
    }
}
