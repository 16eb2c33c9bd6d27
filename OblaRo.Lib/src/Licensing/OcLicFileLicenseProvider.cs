/*
 * Checks a license kept as a single RSA-signed file in a machine-wide folder and reports the
 * result as a LicenseStatus. The constructor fixes the file's location and builds the public key
 * that every load uses. ValidateLicense loads and checks that file, and maps each kind of failure
 * to a state, including a grace period after expiry. Activate copies a chosen file into place and
 * Deactivate deletes it; both then call ValidateLicense, so the status they return reflects what
 * is on disk. GetLicenseInfo turns an active status into caption/value pairs for display.
 */
using com.softwarekey.Client.Licensing;
using OblaRo.Models;
using OblaRo.Services;
using System.Security.Cryptography;
using OblaRo.IO;

namespace OblaRo.Licensing
{
    public class OcLicFileLicenseProvider : LicenseProvider
    {
        #region Private Static
        /// <summary>
        /// Subfolder of the machine storage folder that holds the single license file.
        /// </summary>
        private static readonly string DefaultLicenseFolderName = "License";
        private static readonly string DefaultLicenseFilename = "OblaRo-license.oclic";

        // ReSharper disable once InconsistentNaming
        private static readonly string SharedKey = "MIIBCgKCAQEA4ojls3bVLZaC/mmMm8i92fwEk/wx7uSgD3AYFbVoUzsxkSfmJ+Dm32w2j3M1KCesiXzo6Bteu/k7fCfDtnxBgpF7iRXrS6wzwmIQb27TCilNxESFBf+7pip9ebHTBqlupRhMY/b9bfOdiJQZNRhV2/GTlMyx47HRShy68lrovxqM959sP93r2WpxC+qNdpZDynn5Fp/oDf/s3DB/2rA7JKiMMFiKKsEwJ6QE705hM6izDVGP0AxiUksogag0CKz21tfrVz61aXOzf9cD6UnqpZLKEtKHct9RRiUBRRBWQWkUrU42Rw0lqy9aUkLHZQRzOXZO/GuNegM6ZPQRUW4MHQIDAQAB";

        #endregion

        #region Private Instance Fields

        /// <summary>
        /// Holds only the public key, built once in the constructor and handed to every Load call
        /// for the provider's lifetime.
        /// </summary>
        private readonly RSA Rsa;

        #endregion

        #region Public Instance Properties

        /// <summary>
        /// This provider is only ever activated by supplying a license file.
        /// </summary>
        public override IReadOnlyList<LicenseActivationMethod> SupportedActivationMethods { get; } = new[] { LicenseActivationMethod.OcLicFile };

        #endregion

        #region Constructors

        /// <summary>
        /// The base flags ask the user for a file only, with no name, key or password.
        /// </summary>
        public OcLicFileLicenseProvider(ISystemInfo systemInfo, IPaths paths, ILicenseService licenseService) : base(systemInfo, licenseService)
        {
            // ---- Initialize properties in base ----
            IsNameRequired       = false;
            IsKeyRequired        = false;
            IsPasswordRequired   = false;
            IsFileRequired       = true;
            FileCaption          = "License File";
            ProviderName         = "License File Provider";

            Rsa = CreateRsa();
            LicenseFilename = DefaultLicenseFilename;
            // The location is fixed here; for example, a MachineStorageFolder of "D:\Store" gives
            // "D:\Store\License\OblaRo-license.oclic".
            LicenseFolderPath = Path.Combine(paths.MachineStorageFolder, DefaultLicenseFolderName);
            LicenseFilePath   = Path.Combine(LicenseFolderPath, LicenseFilename);
        }

        #endregion

        #region Public Instance Methods

        /// <summary>
        /// Throws ArgumentException for a status made by another provider; an inactive status gives
        /// a single "License" entry and isExpired false.
        /// </summary>
        public override Dictionary<string, string> GetLicenseInfo(LicenseStatus status, out bool isExpired)
        {

            if (status.Provider != this) throw new ArgumentException("Provider mismatch.");

            Dictionary<string, string> info = new Dictionary<string, string>();

            if (!status.IsActive())
            {
                info.Add("License", "Not Licensed.");
                isExpired = false;
                return info;
            }

            // ---- Licensee ----
            ICustomerInfo? customer = status.Customer;
            // Licensee entries appear only when the feature flag is on, and blank fields are
            // skipped, so which keys exist varies.
            if (customer is not null && Globals.HasFeature_Licensing_ShowLicensee)
            {
                if (!string.IsNullOrWhiteSpace(customer.Name))
                {
                    info.Add("Name", customer.Name);
                }

                if (!string.IsNullOrWhiteSpace(customer.Email))
                {
                    info.Add("Email", customer.Email);
                }

                if (!string.IsNullOrWhiteSpace(customer.Organization))
                {
                    // The key for the organization entry is the caption stored in the license
                    // rather than a fixed word.
                    info.Add(customer.OrganizationCaption, customer.Organization);
                }
            }

            // ---- Expires ----
            if (status.TryGetExpirationDateFriendly(out string? expiresOn, out _, out isExpired))
            {
                // isExpired is set by TryGetExpirationDateFriendly whatever it returns; "Expires"
                // is added only when it returns true.
                info.Add("Expires", expiresOn);
            }

            return info;
        }

        /// <summary>
        /// No file gives Flag_IsNotFound, a passing load and Validate gives Flag_IsActivated with
        /// customer and SKU, a LicenseException gives its state or the grace state, and any other
        /// exception gives Flag_IsLicenseFileInvalid with its message.
        /// </summary>
        public override LicenseStatus ValidateLicense()
        {

            // Declared outside the try block so the catch can read the expiration date of a
            // license that loaded but failed validation.
            OcLicLicense? license = null;

            try
            {

                string licFilePath = LicenseFilePath;

                if (!File.Exists(licFilePath))
                {
                    return new LicenseStatus(this, LicenseState.Flag_IsNotFound);
                }

                license = new OcLicLicense();
                license.Load(licFilePath, Rsa);
                // Reaching the next line means the license passed every check, since a failed
                // check throws instead of returning.
                license.Validate(); // will throw if there are any issues


                Log.Info("Validation: " + license.Metadata, LogAspect.Licensing_Validation);
                // ---- SUCCESS !!! ----

                CustomerInfo customerInfo = new CustomerInfo()
                {
                    OrganizationCaption = license.OrganizationCaption,
                    Organization = license.Organization,
                    Name = license.Name,
                    Email = license.Email
                };

                return new LicenseStatus(
                    this,
                    LicenseState.Flag_IsActivated,
                    licenseKeyMasked: null,
                    licenseType: "License File",
                    expirationDate: license.ExpiresOn,
                    installationId: null,
                    hardwareId: null,
                    onlineValidationRequiredBefore: null,
                    customer: customerInfo,
                    sku: license.Sku,
                    diagnosticCode: null,
                    diagnosticMessage: null
                    );
            }
            catch (LicenseException ex)
            {

                // Check that the grace period allows us. 
                // IMPORTANT: The grace period is from the LICENSE EXPIRATION DATE, NOT the last time we validated a good
                // license (the latter could have actually been many days prior to the expiration date).
                if (ex.State == LicenseState.Flag_IsExpired)
                {
                    // .Date drops the time, so a license expiring on day D at 14:00 with a 7-day
                    // grace period stays in grace until midnight starting day D+7, compared
                    // against local time; a null license gives MinValue, which never falls within
                    // grace.
                    DateTime expiryDateGraceEnd = license is not null ? license.ExpiresOn.Date + LicenseService.ExpirationGracePeriod : DateTime.MinValue;
                    if (expiryDateGraceEnd >= DateTime.Now)
                    {
                        return new LicenseStatus(this, LicenseState.Activated_ExpiredButWithinGracePeriod);
                    }
                }
                return new LicenseStatus(this, ex.State);
            }
            catch (Exception ex)
            {
                // Any exception that is not a LicenseException is reported as an invalid file,
                // carrying the exception message for diagnosis.
                return new LicenseStatus(this, LicenseState.Flag_IsLicenseFileInvalid, diagnosticMessage: ex.Message);
            }
        }

        /// <summary>
        /// The source file must exist; it then replaces whatever is at LicenseFilePath, and the
        /// returned status is that copy's validation result.
        /// </summary>
        public override LicenseStatus Activate(LicenseActivationParameters param)
        {

            string sourceLicenseFilePath = param.LicenseFilePath;
            if (!File.Exists(sourceLicenseFilePath)) // This should never occur. But just in case....
            {
                return new LicenseStatus(this, LicenseState.Flag_IsNotFound);
            }

            // Creates the folder when it is missing and does nothing when it exists, so the copy
            // below has a target folder.
            Directory.CreateDirectory(LicenseFolderPath);

            // Copy the license file to our license folder. (The copy function will overwrite an existing file.)
            File.Copy(sourceLicenseFilePath, LicenseFilePath, true);

            // Validate
            return ValidateLicense();
        }

        public override LicenseStatus Deactivate()
        {
            string destLicenseFilePath = LicenseFilePath;
            if (!File.Exists(destLicenseFilePath)) // This should never occur. But just in case....
            {
                return new LicenseStatus(this, LicenseState.Flag_IsNotFound);
            }

            // Once the file is gone, the ValidateLicense call that follows returns
            // Flag_IsNotFound.
            File.Delete(destLicenseFilePath);
            return ValidateLicense();
        }
        #endregion

        #region Private Static Methods
        /// <summary>
        /// Reads SharedKey as base64 DER in the PKCS#1 RSAPublicKey form; the count of bytes read
        /// is discarded.
        /// </summary>
        private static RSA CreateRsa()
        {
            RSA rsa = RSA.Create();
            rsa.ImportRSAPublicKey(Convert.FromBase64String(SharedKey), out _);
            return rsa;
        }
        #endregion

        #region Protected Instance Properties
        protected string LicenseFilename { get; }
        #endregion

        /// <summary>
        /// Exposes the fixed filename set in the constructor through the base class property.
        /// </summary>
        public override string LicenseFileName => LicenseFilename;

        #region Public Instance Properties
        /// <summary>
        /// Both paths are set once in the constructor and never change afterwards.
        /// </summary>
        public string LicenseFolderPath { get; }
        public string LicenseFilePath { get; }
        #endregion
    }
}
