/*
 * Extension helpers that answer status questions about license statuses and states, including
 * their nullable forms. A null status or state counts as neither active nor EULA-pending;
 * otherwise the answer is a flag test on the LicenseState. GetCaption turns a single failure flag
 * into user-facing text.
 */
namespace OblaRo.Licensing;

public static class LicenseStateExtensions
{
    /// <summary>
    /// The nullable and non-nullable overloads for LicenseStatus and LicenseState all reduce to the
    /// same Flag_IsActivated test.
    /// </summary>
    public static bool IsActive(this LicenseStatus? s)
    {
        if (s is not { } ss) { return false; }
        else { return ss.IsActive(); }
    }
    public static bool IsActive(this LicenseStatus s) => s.State.IsActive();

    public static bool IsActive(this LicenseState? s)
    {
        if (s is not { } ss) { return false; }
        else { return ss.HasFlag(LicenseState.Flag_IsActivated); }
    }
    public static bool IsActive(this LicenseState s) => s.HasFlag(LicenseState.Flag_IsActivated);

    public static bool IsEulaPending(this LicenseStatus? s)
    {
        if (s is not { } ss) { return false; }
        else { return ss.State.HasFlag(LicenseState.Flag_IsEulaPending); }
    }
    public static bool IsEulaPending(this LicenseStatus s) => s.State.HasFlag(LicenseState.Flag_IsEulaPending);
    public static bool IsEulaPending(this LicenseState? s)
    {
        if (s is not { } ss) { return false; }
        else { return ss.HasFlag(LicenseState.Flag_IsEulaPending); }
    }
    public static bool IsEulaPending(this LicenseState s) => s.HasFlag(LicenseState.Flag_IsEulaPending);

    /// <summary>
    /// Matches the whole value exactly, so a combined state such as activated plus expired falls
    /// through to the default caption. Only a lone failure flag gets its specific text.
    /// </summary>
    public static string GetCaption(this LicenseState s)
    {
        switch (s)
        {
            case LicenseState.Flag_IsCustomerInfoInvalid:
                return "Invalid customer information";

            case LicenseState.Flag_IsExpired:
                return "License is expired";

            case LicenseState.Flag_IsLicenseFileInvalid:
                return "Incompatible license version";

            case LicenseState.Flag_IsPremature:
                return "Issue date must not be in the future";

            case LicenseState.Flag_IsSkuMismatch:
                return "License is not valid for this version";

            default:
                return "Unknown error";
        }
    }
}
