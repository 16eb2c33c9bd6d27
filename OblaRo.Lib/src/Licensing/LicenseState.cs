/*
 * Represents a license check result as an int bit set. Bits 0 to 20 name reasons a license is
 * inactive, bits 25 to 29 qualify an active license, and bit 30 marks activation. The Inactive_
 * names share their flag's value. The Activated_ names OR qualifiers with Flag_IsActivated, so one
 * value can be activated and still carry an inactive reason bit.
 */
using System;

namespace OblaRo.Licensing;

/// <summary>
/// With [Flags], ToString renders a composite as the names of its bits, and where aliases share a
/// value, either name may be printed.
/// </summary>
[Flags]
public enum LicenseState : int
{
    /// <summary>
    /// Zero sets no bit, so HasFlag(Unknown) is true for any value and tells nothing.
    /// </summary>
    Unknown = 0,

    Flag_IsNotFound = 1 << 0,
    Flag_IsOtherReason = 1 << 1,
    Flag_IsNoSeatsRemaining = 1 << 2,
    Flag_IsPremature = 1 << 3,
    Flag_IsEulaDeclined = 1 << 4,
    Flag_IsSubscriptionSuspended = 1 << 5,
    Flag_IsKeyOrPasswordInvalid = 1 << 6,
    Flag_IsOfflineCodeInvalid = 1 << 7,
    Flag_IsSystemTimeInvalid = 1 << 8,
    Flag_IsOfflineTooLong = 1 << 9,
    Flag_IsExpired = 1 << 10,
    Flag_IsTooManyFailedAttempts = 1 << 11,
    Flag_IsNotPermittedIpAddress = 1 << 12,
    Flag_IsServerInaccessible = 1 << 13,
    Flag_IsHardwareMismatch = 1 << 14,
    Flag_IsDeactivatedRemotely = 1 << 15,
    Flag_IsLicenseFileInvalid = 1 << 16,
    Flag_IsRevoked = 1 << 17,
    Flag_IsCustomerInfoInvalid = 1 << 18,
    Flag_IsSkuMismatch = 1 << 19,
    Flag_IsLicenseFileVersionUnsupported = 1 << 20,
    Flag_Unused4 = 1 << 21,
    Flag_Unused5 = 1 << 22,
    Flag_Unused6 = 1 << 23,
    Flag_Unused7 = 1 << 24,
    Flag_IsEulaPending = 1 << 25,
    Flag_IsWithinOfflineGracePeriod = 1 << 26,
    Flag_IsWithinOfflineWarningPeriod = 1 << 27,
    Flag_IsWithinExpiredGracePeriod = 1 << 28,
    Flag_IsWithinExpiredWarningPeriod = 1 << 29,
    Flag_IsActivated = 1 << 30,

    // Common aliases for flags
    Inactive_Other = Flag_IsOtherReason,
    Inactive_SystemTimeInvalid = Flag_IsSystemTimeInvalid,

    Inactive_NoLicense = Flag_IsNotFound,
    Inactive_EulaDeclined = Flag_IsEulaDeclined,
    Inactive_DeactivatedRemotely = Flag_IsDeactivatedRemotely,
    Inactive_OfflineTooLong = Flag_IsOfflineTooLong,
    Inactive_IpAddressNotPermitted = Flag_IsNotPermittedIpAddress,
    Inactive_TooManyFailedAttempts = Flag_IsTooManyFailedAttempts,
    Inactive_ServerInaccessible = Flag_IsServerInaccessible,
    Inactive_LicenseFileInvalid = Flag_IsLicenseFileInvalid,
    Inactive_OfflineCodeInvalid = Flag_IsOfflineCodeInvalid,
    Inactive_KeyOrPasswordInvalid = Flag_IsKeyOrPasswordInvalid,
    Inactive_Expired = Flag_IsExpired,
    /// <summary>
    /// Shares the value 1 &lt;&lt; 3 with Inactive_Premature, so the two names are interchangeable.
    /// </summary>
    Inactive_SubscriptionHasNotYetBegun = Flag_IsPremature,
    Inactive_Revoked = Flag_IsRevoked,
    Inactive_NoSeatsRemaining = Flag_IsNoSeatsRemaining,
    Inactive_Premature = Flag_IsPremature,
    Inactive_SubscriptionSuspended = Flag_IsSubscriptionSuspended,
    Inactive_HardwareMismatch = Flag_IsHardwareMismatch,
    Inactive_CustomerInfoInvalid = Flag_IsCustomerInfoInvalid,
    Inactive_SkuMismatch = Flag_IsSkuMismatch,
    Inactive_LicenseFileVersionUnsupported = Flag_IsLicenseFileVersionUnsupported,

    Activated = Flag_IsActivated,
    Activated_PendingEula = Flag_IsEulaPending | Flag_IsActivated,
    /// <summary>
    /// (1 &lt;&lt; 26) | (1 &lt;&lt; 9) | (1 &lt;&lt; 30) = 1140851200. Because this value includes
    /// the offline-too-long bit, a test for Inactive_OfflineTooLong alone also matches this
    /// activated state; check Flag_IsActivated to tell them apart.
    /// </summary>
    Activated_OfflineButWithinGracePeriod = Flag_IsWithinOfflineGracePeriod | Flag_IsOfflineTooLong | Flag_IsActivated,
    Activated_ExpiredButWithinGracePeriod = Flag_IsWithinExpiredGracePeriod | Flag_IsExpired | Flag_IsActivated,
    Activated_WithinOfflineWarningPeriod = Flag_IsWithinOfflineWarningPeriod | Flag_IsOfflineTooLong | Flag_IsActivated,
    /// <summary>
    /// Unlike the expired grace composite, this one sets no Flag_IsExpired bit, so testing that bit
    /// separates the two.
    /// </summary>
    Activated_WithinExpiredWarningPeriod = Flag_IsWithinExpiredWarningPeriod | Flag_IsActivated,
}
