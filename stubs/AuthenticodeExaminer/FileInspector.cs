// Stand-in for AuthenticodeExaminer (not served by the package registry).
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace AuthenticodeExaminer
{
    /// <summary>How certificate revocation is checked during validation.</summary>
    public enum RevocationChecking
    {
        Offline,
    }

    /// <summary>The result of a signature check; the values are the WinTrust results.</summary>
    public enum SignatureCheckResult
    {
        Valid = 0,
        /// <summary>TRUST_E_BAD_DIGEST: the file was changed after it was signed.</summary>
        BadDigest = unchecked((int)0x80096010),
        /// <summary>TRUST_E_NOSIGNATURE: the file is not signed.</summary>
        NoSignature = unchecked((int)0x800B0100),
    }

    /// <summary>An Authenticode signature of a file.</summary>
    public class AuthenticodeSignature
    {
        public X509Certificate2 SigningCertificate { get; }
    }

    /// <summary>
    /// Examines the Authenticode signatures of a file. The stand-in reads and verifies no
    /// signature: a file has none, so its check gives <see cref="SignatureCheckResult.NoSignature"/>.
    /// </summary>
    public class FileInspector
    {
        public FileInspector(string filePath)
        {
            FilePath = filePath;
        }

        /// <summary>Gets the path of the file examined.</summary>
        public string FilePath { get; }

        /// <summary>Checks the file's signature: the stand-in finds none, in a file or a missing one.</summary>
        public SignatureCheckResult Validate(RevocationChecking revocationChecking) => SignatureCheckResult.NoSignature;

        /// <summary>Gets the file's signatures: none the stand-in can read.</summary>
        public IEnumerable<AuthenticodeSignature> GetSignatures()
        {
            yield break;
        }
    }
}
