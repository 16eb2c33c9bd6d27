/*
 * Supplies the Windows encryption step for the shared secure-storage base class. Its Encrypt and
 * Decrypt overrides call DPAPI's ProtectedData with the same Entropy and the CurrentUser scope, so
 * data protected here can be unprotected only under the same Windows user account.
 */
using System;
using System.Security.Cryptography;
using OblaRo.IO;
using OblaRo.Services;
using static OblaRo.ServiceRegistrationAttribute;

namespace OblaRo.Windows.Services
{
    [OblaRo.ServiceRegistrationAttribute(instanceScope: singleton, typeof(ISecureStorageService))]
    public class DpapiStorageService : SecureStorageService
    {
        private byte[] Entropy { get; } = new byte[] { 0x00, 0x00, 0x00, 0x00 };

        public DpapiStorageService(IDataContext dataContext, Lazy<IOblaRoContext> oblaRoContext)
            : base(dataContext, oblaRoContext)
        { }

        protected override byte[] Decrypt(byte[] bytes)
        {
            // Unprotect throws a CryptographicException if the bytes were protected under another
            // user or have been altered.
            return ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser);
        }

        protected override byte[] Encrypt(byte[] bytes)
        {
            return ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
        }
    }
}
