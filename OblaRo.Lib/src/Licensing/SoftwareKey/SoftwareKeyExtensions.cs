/*
 * Translates license data from the SoftwareKey client library into the application's own terms.
 * Trigger codes become license types, error numbers become license states, and signature and end
 * dates become refresh and expiry warning decisions. The three refresh checks choose validation
 * options the same way: they use the license's own options when their ID is positive, and
 * otherwise the application-wide options in SoloConfiguration. Only ValidateSystemIdentifiers
 * changes the license, by copying a validator error into LastError.
 */
using System;

using com.softwarekey.Client.Licensing;

using OblaRo.Licensing;

namespace OblaRo.Licensing.SoftwareKey
{
  #region SoftwareKeyExtensions

  static class SoftwareKeyExtensions
  {

    /// <summary>
    /// Any trigger code not listed, including zero, yields Unlicensed.
    /// </summary>
    public static LicenseTypes GetLicenseType(this License license)
    {
      switch (license.TriggerCode)
      {
        case 1:
        case 6:
        case 18:
        case 28:
          return LicenseTypes.FullNonExpiring;
        case 10:
        case 11:
        case 29:
          return LicenseTypes.TimeLimited;
        default:
          return LicenseTypes.Unlicensed;
      }
    }

    public static bool IsOfflineActivation(this License license)
    {
      return license.TriggerCode == 10;
    }

    /// <summary>
    /// One validator checks every authorized identifier type, and before each check its required
    /// match count is reset from SoloConfiguration.ValidationSettings for that type. The loop stops
    /// at the first failing type and copies the validator's error onto the license for later
    /// diagnostics. An empty authorized list returns true.
    /// </summary>
    public static bool ValidateSystemIdentifiers(this License license)
    {
      var systemIdentifierValidation = new SystemIdentifierValidation(license.AuthorizedIdentifiers,
        license.CurrentIdentifiers);

      foreach (var authorizedIdentifier in license.AuthorizedIdentifiers)
      {
        systemIdentifierValidation.RequiredMatches = SoloConfiguration.ValidationSettings[authorizedIdentifier.Type];
        if (!systemIdentifierValidation.Validate(authorizedIdentifier.Type))
        {
          license.LastError = systemIdentifierValidation.LastError;
          return false;
        }
      }

      return true;
    }

    public static bool IsVolumeLicense(this License license)
    {
      return license.ProductOption.OptionType == LicenseProductOption.ProductOptionType.VolumeLicense;
    }

    /// <summary>
    /// A warning needs a positive warning window and a license that is not full non-expiring.
    /// Example: with 7 warning days and an end date 3.5 days away, 3.5 lies within 0..7 and it
    /// returns true. An end date already past gives a negative span and false.
    /// </summary>
    public static bool IsTimeLimitedWarningRequired(this License license)
    {
      if (SoloConfiguration.TimeLimitedWarningDays <= 0 || license.GetLicenseType() == LicenseTypes.FullNonExpiring)
        return false;

      var endTimespan = license.EffectiveEndDate.Subtract(DateTime.UtcNow).TotalDays;

      if (endTimespan >= 0 && endTimespan <= SoloConfiguration.TimeLimitedWarningDays)
        return true;

      return false;
    }

    /// <summary>
    /// Example: an attempt frequency of 7 and a signature 8 days old return true. With an attempt
    /// frequency of 0, only the always-required flag can make it true, because the require
    /// frequency is reached only through the attempt check.
    /// </summary>
    public static bool IsRefreshLicenseAttemptDue(this License license)
    {
      var validationOptions = license.LicenseValidationOptions.LicenseValidationOptionID > 0 ?
        license.LicenseValidationOptions :
        SoloConfiguration.ApplicationLicenseValidationOptions;

      var securityTimeSpan = DateTime.UtcNow.Subtract(license.SignatureDate);

      if (validationOptions.RefreshLicenseAlwaysRequired ||
          validationOptions.RefreshLicenseAttemptFrequency > 0 &&
          (securityTimeSpan.TotalDays > validationOptions.RefreshLicenseAttemptFrequency ||
           validationOptions.RefreshLicenseRequireFrequency > 0 &&
           securityTimeSpan.TotalDays > validationOptions.RefreshLicenseRequireFrequency))
        return true;

      return false;
    }

    /// <summary>
    /// Unlike the attempt check, the attempt frequency plays no part here. Only the always-required
    /// flag, or an age past a positive require frequency, returns true.
    /// </summary>
    public static bool IsRefreshLicenseRequired(this License license)
    {
      var validationOptions = license.LicenseValidationOptions.LicenseValidationOptionID > 0 ?
        license.LicenseValidationOptions :
        SoloConfiguration.ApplicationLicenseValidationOptions;

      var securityTimeSpan = DateTime.UtcNow.Subtract(license.SignatureDate);

      if (validationOptions.RefreshLicenseAlwaysRequired ||
          validationOptions.RefreshLicenseRequireFrequency > 0 && securityTimeSpan.TotalDays >
          validationOptions.RefreshLicenseRequireFrequency)
        return true;

      return false;
    }

    /// <summary>
    /// True only inside the warning window before a mandatory refresh. Volume licenses,
    /// trigger-code-validated downloadable licenses, a zero warning period or require frequency, or
    /// an always-required refresh never warn. Example: frequency 30, warning 5 and a signature 27
    /// days old give 27 within 25..30, so it returns true with the deadline set to the signature
    /// date plus 30 days.
    /// </summary>
    public static bool IsRefreshLicenseRequireWarningDue(this License license, out DateTime? onlineRefreshRequiredBefore)
    {
      var validationOptions = license.LicenseValidationOptions.LicenseValidationOptionID > 0 ?
        license.LicenseValidationOptions :
        SoloConfiguration.ApplicationLicenseValidationOptions;

      // Set first so that every false return leaves the deadline null.
      onlineRefreshRequiredBefore = default;

      var securityTimeSpan = DateTime.UtcNow.Subtract(license.SignatureDate);

      if (license.ProductOption.OptionType == LicenseProductOption.ProductOptionType.VolumeLicense ||
          license.ProductOption.OptionType == LicenseProductOption.ProductOptionType.DownloadableLicenseWithTriggerCodeValidation ||
          validationOptions.RefreshLicenseRequireWarningPeriod == 0 ||
          validationOptions.RefreshLicenseAlwaysRequired || validationOptions.RefreshLicenseRequireFrequency == 0 ||
          securityTimeSpan.TotalDays > validationOptions.RefreshLicenseRequireFrequency ||
          securityTimeSpan.TotalDays <
          validationOptions.RefreshLicenseRequireFrequency - validationOptions.RefreshLicenseRequireWarningPeriod)
        return false;

      onlineRefreshRequiredBefore = license.SignatureDate.AddDays(validationOptions.RefreshLicenseRequireFrequency);

      return true;
    }

    /// <summary>
    /// True only for error numbers 9101 through 9107 inclusive; the extended number is ignored.
    /// </summary>
    public static bool IsNetworkError(this LicenseError licenseError)
    {
      var errCode = licenseError.ErrorNumber;

      if (errCode >= 9101 && errCode <= 9107)
        return true;

      return false;
    }

    /// <summary>
    /// Only the extended number is read: these four values return true and every other value
    /// returns false.
    /// </summary>
    public static bool ShouldLicenseBeRevoked(this LicenseError licenseError)
    {
      bool shouldDeactivate;

      switch (licenseError.ExtendedErrorNumber)
      {
        case 5010:
        case 5015:
        case 5016:
        case 5017:
          shouldDeactivate = true;
          break;
        default:
          shouldDeactivate = false;
          break;
      }

      return shouldDeactivate;
    }

    /// <summary>
    /// Returns false for an unmapped error number, with state set to Unknown; callers then use
    /// their own fallback.
    /// </summary>
    public static bool TryGetErrorState(this License license, out LicenseState state)
    {
      return TryGetErrorState(license.LastError, out state);
    }

    /// <summary>
    /// Only 9102 defers to the extended number. Example: error 9102 with extended 5021 yields
    /// Inactive_NoSeatsRemaining and true. Error 9102 with an unlisted extended number still
    /// returns true, with Inactive_Other.
    /// </summary>
    static bool TryGetErrorState(LicenseError error, out LicenseState state)
    {
      switch (error.ErrorNumber)
      {
        case 9010:
        case 9011:
          state = LicenseState.Inactive_LicenseFileInvalid;
          return true;
        case 9101:
          state = LicenseState.Inactive_ServerInaccessible;
          return true;
        case 9102:
          state = GetErrorStateFromExtendedErrorNumber(error);
          return true;
        case 9202:
          state = LicenseState.Inactive_Expired;
          return true;
        case 9203:
          state = LicenseState.Inactive_SystemTimeInvalid;
          return true;
        case 9205:
        case 9300:
        case 9301:
          state = LicenseState.Inactive_Other;
          return true;
        case 9400:
          state = LicenseState.Inactive_HardwareMismatch;
          return true;
        default:
          state = LicenseState.Unknown;
          return false;
      }
    }

    /// <summary>
    /// Any unlisted extended number, including zero, gives Inactive_Other.
    /// </summary>
    static LicenseState GetErrorStateFromExtendedErrorNumber(LicenseError error)
    {
      switch (error.ExtendedErrorNumber)
      {
        case 5006:
          return LicenseState.Inactive_SkuMismatch;
        case 5007:
          return LicenseState.Inactive_LicenseFileInvalid;
        case 5008:
          return LicenseState.Inactive_KeyOrPasswordInvalid;
        case 5013:
          return LicenseState.Inactive_LicenseFileInvalid;
        case 5015:
          return LicenseState.Inactive_DeactivatedRemotely;
        case 5016:
          return LicenseState.Inactive_NoLicense;
        case 5017:
          return LicenseState.Inactive_Revoked;
        case 5018:
          return LicenseState.Inactive_Other;
        case 5019:
          return LicenseState.Inactive_SystemTimeInvalid;
        case 5021:
          return LicenseState.Inactive_NoSeatsRemaining;
        case 5022:
          return LicenseState.Inactive_Other;
        default:
          return LicenseState.Inactive_Other;
      }
    }

  }
  #endregion

}
