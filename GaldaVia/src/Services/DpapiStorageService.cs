/*
 * Encrypts and decrypts byte arrays for the secure storage base class with Windows DPAPI in
 * current-user scope, so only the same Windows account can unprotect data it protected.
 */
using System;
using System.Security.Cryptography;

namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISecureStorageService))]
public class DpapiStorageService : SecureStorageService
{
  /// <summary>
  /// Passed unchanged to both calls; unprotecting needs the same entropy that was used to protect.
  /// </summary>
  private byte[] Entropy { get; } = [0x00, 0x00, 0x00, 0x00];

  public DpapiStorageService(IDataContext dataContext, Lazy<IOblaRoContext> oblaRoContext) : base(dataContext, oblaRoContext)
  {
  }

  protected override byte[] Decrypt(byte[] bytes)
  {
    return ProtectedData.Unprotect(bytes, this.Entropy, DataProtectionScope.CurrentUser);
  }

  protected override byte[] Encrypt(byte[] bytes)
  {
    return ProtectedData.Protect(bytes, this.Entropy, DataProtectionScope.CurrentUser);
  }
}
