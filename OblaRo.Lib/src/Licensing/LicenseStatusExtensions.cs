using System;
using System.Collections.Generic;

namespace OblaRo.Licensing;

/// <summary>
/// Makes changed copies of a <see cref="LicenseStatus"/>; the status itself never changes.
/// </summary>
public static class LicenseStatusExtensions
{
    /// <summary>
    /// A copy with the state replaced and every other value kept.
    /// </summary>
    public static LicenseStatus SetState(this LicenseStatus s, LicenseState state)
        => new LicenseStatus(s.Provider, state, s.LicenseKeyMasked, s.LicenseType, s.ExpirationDate, s.InstallationId,
            s.HardwareId, s.OnlineValidationRequiredBefore, s.Customer, s.Sku, s.DiagnosticCode, s.DiagnosticMessage);

    public static LicenseStatus AddStateFlag(this LicenseStatus s, LicenseState flag) => s.SetState(s.State | flag);

    public static LicenseStatus RemoveStateFlag(this LicenseStatus s, LicenseState flag) => s.SetState(s.State & ~flag);

    /// <summary>
    /// Accepting clears the pending and declined EULA flags. Declining marks the EULA declined,
    /// which leaves the license inactive.
    /// </summary>
    public static LicenseStatus SetEulaAccepted(this LicenseStatus s, bool accepted)
        => accepted
            ? s.RemoveStateFlag(LicenseState.Flag_IsEulaPending | LicenseState.Flag_IsEulaDeclined)
            : s.SetState((s.State & ~(LicenseState.Flag_IsEulaPending | LicenseState.Flag_IsActivated))
                         | LicenseState.Flag_IsEulaDeclined);

    /// <summary>
    /// Gives the expiration date as text to show, the date itself and whether it has passed;
    /// false when the license does not expire.
    /// </summary>
    public static bool TryGetExpirationDateFriendly(this LicenseStatus s, out string? expiresOn, out DateTime expirationDate,
        out bool isExpired)
    {
        if (!s.HasExpiration)
        {
            expiresOn = null;
            expirationDate = default;
            isExpired = false;
            return false;
        }

        expirationDate = s.ExpirationDate!.Value;
        isExpired = expirationDate < DateTime.Now;
        expiresOn = expirationDate.ToLongDateString();
        return true;
    }

    /// <summary>
    /// The license details the provider shows for the status, and whether the license has expired.
    /// </summary>
    public static Dictionary<string, string> GetInfo(this LicenseStatus s, out bool isExpired)
        => s.Provider.GetLicenseInfo(s, out isExpired);

    /// <summary>
    /// The result line of an activation: activated, or why not, with the diagnostic code when there
    /// is one, e.g. "Unknown error (9101)".
    /// </summary>
    public static string GetMessage(this LicenseStatus s)
    {
        if (s.IsActive())
            return s.IsEulaPending() ? "License activated; the license agreement must be accepted." : "License activated.";

        var caption = s.State.GetCaption();
        return string.IsNullOrEmpty(s.DiagnosticCode) ? caption : $"{caption} ({s.DiagnosticCode})";
    }
}
