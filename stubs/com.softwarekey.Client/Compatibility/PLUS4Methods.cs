// Stand-in for the SoftwareKey licensing client (not served by the package registry).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using com.softwarekey.Client.Licensing;

namespace com.softwarekey.Client.Compatibility.ProtectionPLUS4
{
    /// <summary>
    /// The request codes of an activation by phone, made here from a system's identity with no
    /// server: the same identifiers give the same code, other identifiers another. The stand-in's
    /// derivation is its own (a SHA-256 digest of the identifiers), so no response code made
    /// for the real client answers them, and the stand-in accepts none.
    /// </summary>
    public static class PLUS4Methods
    {
        /// <summary>The first code, of this system's identifiers as read now.</summary>
        public static int GenerateUserCode1Value() =>
            Derive("UserCode1", SystemIdentifier.ReadCurrent());

        /// <summary>The second code, of the identifiers given.</summary>
        public static int GenerateUserCode2Value(List<SystemIdentifier> identifiers) =>
            Derive("UserCode2", identifiers);

        /// <summary>A number of at most nine digits taken from the digest of the code's name and the identifiers.</summary>
        private static int Derive(string code, IEnumerable<SystemIdentifier> identifiers)
        {
            var text = string.Join("\n", identifiers.Select(i => i.Type + "=" + i.Value).Prepend(code));
            using var sha = SHA256.Create();
            var digest = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
            return (BitConverter.ToInt32(digest, 0) & int.MaxValue) % 1000000000;
        }
    }
}
