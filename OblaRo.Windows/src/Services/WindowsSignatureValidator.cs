/*
 * Checks that files carry a valid Authenticode signature made by a certificate whose subject names
 * the application's common name.
 */
using AuthenticodeExaminer;
using OblaRo.Properties;
using OblaRo.Services;
using System;
using System.Collections.Generic;

namespace OblaRo.Windows.Services
{
    [ServiceRegistration(
        ServiceInstanceScope.Singleton,
        typeof(ISignatureValidator)
    )]
    public class WindowsSignatureValidator : ISignatureValidator
    {
        /// <summary>
        /// Stops at the first file that fails, and returns true when no paths are given.
        /// </summary>
        public bool Validate(params string[] paths)
        {
            foreach (var path in paths)
            {
                if (!ValidateInternal(path))
                {
                    return false;
                }
            }
            return true;
        }

        private bool ValidateInternal(string path)
        {
            var inspector = new FileInspector(path);
            // Revocation is checked at the offline level.
            const RevocationChecking level =
                RevocationChecking.Offline;
            var result = inspector.Validate(level);
            // Any result other than Valid rejects the file before its signers are looked at.
            if (
                result == SignatureCheckResult.BadDigest
                || result == SignatureCheckResult.NoSignature
                || result != SignatureCheckResult.Valid
            )
            {
                return false;
            }

            IEnumerable<AuthenticodeSignature> signatures =
                inspector.GetSignatures();
            var found = false;
            foreach (var signature in signatures)
            {
                string subject = signature.SigningCertificate?.Subject;
                var cnStr = Resources.App_CN;
                // The name must appear quoted, as CN="name", within the subject, and one matching
                // signature is enough.
                if (subject?.Contains($"CN=\"{cnStr}\"") == true)
                {
                    found = true;
                    break;
                }
            }
            return found;
        }
    }
}
