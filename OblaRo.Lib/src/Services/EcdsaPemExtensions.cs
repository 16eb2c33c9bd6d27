/*
 * Imports a P-256 public key from PEM text into an ECDsa. It finds the PEM block, decodes its
 * base64 body to DER and checks the DER against a fixed prefix. It then takes the 64 bytes after
 * the prefix as the curve point.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace OblaRo.Services
{
    /// <summary>
    /// ECDsa.ImportFromPem for netstandard2.0, which lacks it, for the one key form the store client
    /// holds: a P-256 public key as a PEM SubjectPublicKeyInfo.
    /// </summary>
    internal static class EcdsaPemExtensions
    {
        // SEQUENCE { SEQUENCE { id-ecPublicKey, prime256v1 }, BIT STRING { 04 (uncompressed point) } }
        private static readonly byte[] P256SpkiPrefix =
        {
            0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01,
            0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07, 0x03, 0x42, 0x00, 0x04,
        };

        public static void ImportFromPem(this ECDsa key, string pem)
        {
            const string header = "-----BEGIN PUBLIC KEY-----", footer = "-----END PUBLIC KEY-----";
            // Ordinal search finds the first header and the first footer; any text around them is
            // ignored.
            var begin = pem.IndexOf(header, StringComparison.Ordinal);
            var end = pem.IndexOf(footer, StringComparison.Ordinal);
            // A missing header or footer, or a footer before the header, means there is no key
            // block.
            if (begin < 0 || end < begin)
                throw new ArgumentException("No PEM public key found.", nameof(pem));

            // Line breaks inside the block are removed before decoding.
            var base64 = new string(pem.Substring(begin + header.Length, end - begin - header.Length)
                .Where(c => !char.IsWhiteSpace(c)).ToArray());
            var der = Convert.FromBase64String(base64);
            // Exactly 64 bytes must follow the prefix, 32 for X and 32 for Y, so extra or missing
            // data is rejected.
            if (der.Length != P256SpkiPrefix.Length + 64 || !der.Take(P256SpkiPrefix.Length).SequenceEqual(P256SpkiPrefix))
                throw new CryptographicException("The PEM key is not a P-256 public key.");

            // The prefix is 27 bytes, so the DER is 91 bytes: X is bytes 27 to 58 and Y is bytes
            // 59 to 90.
            key.ImportParameters(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint
                {
                    X = der.Skip(P256SpkiPrefix.Length).Take(32).ToArray(),
                    Y = der.Skip(P256SpkiPrefix.Length + 32).ToArray(),
                },
            });
        }
    }
}
