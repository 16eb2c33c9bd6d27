/*
 * Parses a DER-encoded PKCS#1 RSA public key and loads its modulus and exponent into an RSA
 * instance. ImportRSAPublicKey reads the outer SEQUENCE header, then two INTEGERs through
 * ReadInteger, which itself calls ReadHeader. One position index advances through the bytes. A bad
 * tag, or a length that runs past the buffer, throws CryptographicException.
 */
using System;
using System.Security.Cryptography;

namespace OblaRo.Licensing
{
    /// <summary>
    /// RSA.ImportRSAPublicKey for netstandard2.0, which lacks it: reads a PKCS#1 RSAPublicKey
    /// (DER: SEQUENCE { modulus INTEGER, publicExponent INTEGER }).
    /// </summary>
    internal static class RsaPublicKeyExtensions
    {
        public static void ImportRSAPublicKey(this RSA rsa, byte[] source, out int bytesRead)
        {
            var pos = 0;
            ReadHeader(source, ref pos, 0x30, out var sequenceLength);
            var end = pos + sequenceLength;
            var modulus = ReadInteger(source, ref pos);
            var exponent = ReadInteger(source, ref pos);
            // Extra bytes inside the sequence after the exponent are rejected. Bytes after the
            // sequence are left unread, and bytesRead reports where it ended.
            if (pos != end)
                throw new CryptographicException("The RSA public key has unexpected data.");

            rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
            bytesRead = end;
        }

        private static byte[] ReadInteger(byte[] der, ref int pos)
        {
            ReadHeader(der, ref pos, 0x02, out var length);
            var start = pos;
            // A leading zero only keeps the (unsigned) number from reading as negative.
            while (length > 1 && der[start] == 0)
            {
                start++;
                length--;
            }
            var value = new byte[length];
            Array.Copy(der, start, value, 0, length);
            pos = start + length;
            return value;
        }

        private static void ReadHeader(byte[] der, ref int pos, byte tag, out int length)
        {
            if (pos + 2 > der.Length || der[pos++] != tag)
                throw new CryptographicException("The RSA public key is not valid DER.");

            length = der[pos++];
            // A length byte up to 0x80 is the length itself. Above 0x80, its low seven bits count
            // the big-endian length bytes that follow; e.g. 0x82 0x01 0x0A gives 266.
            if (length > 0x80)
            {
                var count = length & 0x7F;
                length = 0;
                for (var i = 0; i < count; i++)
                    length = (length << 8) | der[pos++];
            }
            // A negative length comes from too many length bytes shifting past the int range.
            if (length < 0 || pos + length > der.Length)
                throw new CryptographicException("The RSA public key is not valid DER.");
        }
    }
}
