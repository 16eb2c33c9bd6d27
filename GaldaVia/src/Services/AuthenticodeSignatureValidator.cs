using System;

using AuthenticodeExaminer;

using OblaRo.Properties;

namespace OblaRo.Services
{
    /// <summary>
    /// A <see cref="ISignatureValidator"/> for Authenticode.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.Singleton, typeof(ISignatureValidator))]
    public class AuthenticodeSignatureValidator : ISignatureValidator
    {
        /// <summary>
        /// Validates the paths.
        /// </summary>
        /// <param name="paths">The paths to the files to check.</param>
        /// <returns>A value specifying whether the files are valid.</returns>
        public bool Validate(params string[] paths)
        {
            // Stops at the first file that fails, and gives true for an empty array.
            foreach (var path in paths)
            {
                if (!ValidateInternal(path))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Performs the actual validation.
        /// </summary>
        /// <param name="path">The input path to check.</param>
        /// <returns>A value specifying whether the file is valid.</returns>
        private bool ValidateInternal(string path)
        {
            var inspector = new FileInspector(path);
            // Revocation is checked offline only, so no network lookup is made during validation.
            var result = inspector.Validate(RevocationChecking.Offline);

            // Known WinTrust HRESULTs are matched by value in case the enum has no named member
            // for them; any result other than Valid is rejected either way.
            const int TRUST_E_BAD_DIGEST = -2146869232;
            const int TRUST_E_NOSIGNATURE = -2146762496;

            if ((int)result == TRUST_E_BAD_DIGEST || (int)result == TRUST_E_NOSIGNATURE || result != SignatureCheckResult.Valid)
                return false;

            // A valid signature alone is not enough: at least one signing certificate's subject
            // must contain the app's quoted common name.
            var signatures = inspector.GetSignatures();

            var found = false;
            foreach (var signature in signatures)
            {
                // Uses a substring test on the subject; a null certificate or subject counts as no
                // match.
                if (signature.SigningCertificate?.Subject?.Contains($"CN=\"{Resources.App_CN}\"") == true)
                {
                    found = true;
                    break;
                }
            }

            return found;
        }
    }
}
