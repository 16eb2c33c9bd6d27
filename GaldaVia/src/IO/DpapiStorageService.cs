using System;
using System.Security.Cryptography;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Services;

namespace OblaRo.IO
{
    /// <summary>
    /// Windows implementation of the secure storage service utilizing DPAPI.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.Transient, typeof(ISecureStorageService))]
    public class DpapiStorageService : SecureStorageService
    {
        /// <summary>
        /// The optional entropy used to protect passwords.
        /// </summary>
        private byte[] Entropy { get; } = new byte[] { 0x00, 0x00, 0x00, 0x00 };

        public DpapiStorageService(IDataContext dataContext, Lazy<IOblaRoContext> oblaRoContext) : base(dataContext, oblaRoContext) { }

        /// <inheritdoc />
        protected override byte[] Decrypt(byte[] bytes)
        {
            // Unprotect works only with the same entropy and user that Protect used; bytes from
            // another account or altered bytes throw a CryptographicException.
            var decodedBytes = ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser);
            return decodedBytes;
        }

        /// <inheritdoc />
        protected override byte[] Encrypt(byte[] bytes)
        {
            // CurrentUser scope binds the output to the signed-in Windows account.
            var encodedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            return encodedBytes;
        }
    }
}
