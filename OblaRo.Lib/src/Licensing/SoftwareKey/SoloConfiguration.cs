using com.softwarekey.Client.Acquirement;
using com.softwarekey.Client.Licensing;
using com.softwarekey.Client.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace OblaRo.Licensing.SoftwareKey
{
    /// <summary>
    /// Defines standard configuration data for use by the license management system.  All
    /// values are subject to change from release to release; therefore all other code
    /// should only access this configuration data through this class and never define
    /// their own constants for this project.
    /// </summary>
    internal static class SoloConfiguration
    {
        #region Build Time License Data

        /// <summary>
        /// Every read of this property builds a new key object, so callers never share or mutate
        /// one instance.
        /// </summary>
        internal static AuthorEncryptionKey EncryptionKey => new AuthorEncryptionKey(
        @"ENCRYPTION_KEY_ENVELOPE_PLACEHOLDER",
        @"ENCRYPTION_KEY_PLACEHOLDER",
        false );

        internal static string ManualActionIV => @"MANUAL_ACTION_IV_PLACEHOLDER";

        internal static string ManualActionKey => @"MANUAL_ACTION_KEY_PLACEHOLDER";

        /// <summary>
        /// Seeds are build-time values tied to the issued licence data; changing one alters every
        /// code derived from it.
        /// </summary>
        internal static int RegKey2Seed => 144;

        internal static int TriggerCodeSeed => 31966;

        #endregion Build Time License Data

        /// <summary>
        /// Gets the directory that holds the executing assembly.
        /// </summary>
        internal static string ApplicationDirectory => Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location );

        /// <summary>
        /// The product ID must match the one the licensing service holds for this edition, or
        /// activation and refresh requests are rejected.
        /// </summary>
        internal static int ThisProductID => 447544;
        /// <summary>
        /// Gets the product version taken from the file version of the executing assembly.
        /// </summary>
        // https://docs.softwarekey.com/swkfl/wwhelp/wwhimpl/js/html/wwhelp.htm#href=topics/file_data_procedures.html
        internal static string ThisProductVersion
        {
            get
            {
                // A missing or unparsable file version yields an empty string rather than
                // throwing, so callers must handle an empty version.
                if ( !Version.TryParse(
                        FileVersionInfo.GetVersionInfo( Assembly.GetExecutingAssembly().Location ).FileVersion,
                        out Version fileVersion ) )
                {
                    return string.Empty;
                }

                int major = fileVersion.Major >= 0 ? fileVersion.Major : 0;
                int minor = fileVersion.Minor >= 0 ? fileVersion.Minor : 0;
                int build = fileVersion.Build >= 0 ? fileVersion.Build : 0;
                int revision = fileVersion.Revision >= 0 ? fileVersion.Revision : 0;
                return $"{major}.{minor}.{build}.{revision}";
            }
        }

        // https://docs.softwarekey.com/swkfl/wwhelp/wwhimpl/js/html/wwhelp.htm#href=topics/ids_eval_type.html&single=true
        internal static int FreshEvaluationDuration => 30;

        // https://docs.softwarekey.com/swkfl/wwhelp/wwhimpl/js/html/wwhelp.htm#href=topics/lmcodes_ttl.html&single=true
        internal static bool RefreshLicenseAlwaysRequired => true;

        // https://docs.softwarekey.com/swkfl/wwhelp/wwhimpl/js/html/wwhelp.htm#href=topics/lmcodes_active_count_control.html&single=true
        internal static int RefreshLicenseAttemptFrequency => 7;

        /// <summary>
        /// With RefreshLicenseAlwaysRequired fixed at true this is always true; the frequency
        /// checks only matter if that flag is turned off.
        /// </summary>
        internal static bool RefreshLicenseEnabled => RefreshLicenseAlwaysRequired
                                                      || RefreshLicenseAttemptFrequency != 0
                                                      || RefreshLicenseRequireFrequency != 0;

        // https://docs.softwarekey.com/swkfl/wwhelp/wwhimpl/js/html/wwhelp.htm#href=topics/time_limited_usage.html&single=true
        internal static int RefreshLicenseRequireFrequency => 28;

        /// <summary>
        /// The warning period of 21 days sits inside the 28-day require frequency, so the user is
        /// warned for the last 7 days before a refresh becomes mandatory.
        /// </summary>
        internal static int RefreshLicenseRequireWarningPeriod => 21;


        // https://docs.softwarekey.com/swkfl/wwhelp/wwhimpl/js/html/wwhelp.htm#href=topics/lic_file_validation.html&single=true
        internal static LicenseValidationOptions ApplicationLicenseValidationOptions => new LicenseValidationOptions( ValidationOptions.None,
            string.Empty,
            RefreshLicenseAlwaysRequired,
            RefreshLicenseAttemptFrequency,
            RefreshLicenseRequireFrequency,
            RefreshLicenseRequireWarningPeriod );

        // Time-limited license related settings.
        internal static int RuntimeBackdateThresholdSeconds => 300;
        // https://docs.softwarekey.com/swkfl/wwhelp/wwhimpl/js/html/wwhelp.htm#href=topics/chain_load_time_lmc.html&single=true
        // System Identifier Algorithms and Validation Settings

        // Identifier alogIDs are hard-coded in SWK Licensing Library. New logic must use
        // reserved identifier IDs which are in the range -1 to -100.
        // https://docs.softwarekey.com/swkfl/wwhelp/wwhimpl/js/html/wwhelp.htm#href=topics/lic_file_validation.html

        /// <summary>
        /// Gets a default collection of algorithms used to generate a unique system
        /// identifier that is locked to a device.
        /// </summary>
        /// <remarks>
        /// It may be necessary to specify additional system identifier logic (e.g.
        /// experiment with hardware identifiers as well as software ones) to provide
        /// persistence in the generated system identifier across changes or updates
        /// to the system and software, respectively.
        /// </remarks>
        internal static List<SystemIdentifierAlgorithm> SystemIdentifierAlgorithms
        {
            get
            {
                // Both lists hold the same three algorithms; only the order differs, putting the
                // NIC first on Windows and the system volume serial first elsewhere.
                if ( Environment.OSVersion.Platform == PlatformID.Win32NT )
                {
                    // A new list is returned on each read, so a caller that alters it does not
                    // affect later reads.
                    return new List<SystemIdentifierAlgorithm>
                    {
                        new NicIdentifierAlgorithm(),
                        new HardDiskVolumeSerialIdentifierAlgorithm( HardDiskVolumeSerialFilterType.SystemHardDiskVolume ),
                        new ComputerNameIdentifierAlgorithm(),
                    };
                }
                return new List<SystemIdentifierAlgorithm>
                    {
                        new HardDiskVolumeSerialIdentifierAlgorithm( HardDiskVolumeSerialFilterType.SystemHardDiskVolume ),
                        new NicIdentifierAlgorithm(),
                        new ComputerNameIdentifierAlgorithm(),
                    };
            }
        }

        /// <summary>
        /// Gets a default collection of session variables that specify identifier algorithms
        /// used to validate a software license.
        /// </summary>
        /// <remarks>
        /// A value of 0 is only valid only for algorithms whose IDs are in the reserved range -100 through -1,
        /// which can be used to calculate system identifiers that should not change across version changes
        /// or machine configuration updates.  SWK Licensing Library algorithms specify a value on or outside
        /// this range, where a value of 0 means the algorithm is interpreted as required when validating
        /// a software license.
        /// 
        /// Using a reserved algorithm ID in the range -100 through -1 means the algorithm is excluded in
        /// validating a systme identifier against a license.  Reserved algorithm IDs are used to calculate
        /// system identifiers only.  These values should be defined accordingly to generate system identifiers
        /// specific to software updates and machine updates, respectively.
        /// </remarks>
        internal static Dictionary<string, int> ValidationSettings => new Dictionary<string, int>
        {
            { "NicIdentifier", 0 },
            { "HardDiskVolumeSerialIdentifier", -1 }, // only used to generate system identifier
            { "ComputerNameIdentifier", -1 }, // only used to generate system identifier
            { "BiosUuidIdentifier", 0 },
            { "ProcessorNameIdentifier", 0 },
            { "ProcessorVendorIdentifier", 0 },
            { "ProcessorVersionIdentifier", 0 },
            { "LicenseIDIdentifier", -1 },
        };

        /// <summary>
        /// Defines limit in days for time-limited licenses. If a time-limited license duration allows
        /// more frequent license validations, then set this limit for a time-limited license with a
        /// finite time remaining.  For example:
        /// <code>
        /// if ( license.RemainingTime <= TimeLimitedWarningDays )
        ///    SetWarningState();
        /// </code>
        /// </summary>
        /// <remarks>
        /// Time-limited licenses (not volume-licenses) have an initial duration specified by the software
        /// developer.
        /// </remarks>
        internal static int TimeLimitedWarningDays => 7;

        /// <summary>
        /// Defines whether a downloadable license is allowed to overwrite a primary license that
        /// has an earlier expiration date.
        /// 
        /// If true, then RefreshLicenseSettings.DisregardPrimaryExpiration should be set to false so
        /// that the current license is used to validate the license refresh request.  The new
        /// license will have the same expiration date as the current one.  Once the new license
        /// is processed, the updated license can later be checked whether it expires past the
        /// expiration date of the primary license.
        /// </summary>
        internal static bool DownloadableLicenseOverwriteWithNewerAllowed => true;

        /// <summary>
        /// Defines whether a downloadable license is allowed to overwrite a primary license that
        /// a later expiration date.
        /// </summary>
        internal static bool DownloadableLicenseOverwriteWithOlderAllowed => true;

        /// <summary>
        /// Defines whether a downloadable license overwrites a primary license that has an
        /// earlier expiration date, that a new activation is required.  A new activation request
        /// is required if the expiration on the new license refresh, or upgrade request possibly,
        /// calculates no change to the expiration date of the new license.
        /// 
        /// For instance, a license with a date-limited expiration will have the same expiration
        /// date, and thus no new activation will be required.
        /// </summary>
        /// <remarks>
        /// This property value should return false if DownloadableLicenseOverwriteWithNewerAllowed
        /// returns false.
        /// 
        /// SEE ALSO DownloadableLicenseOverwriteWithNewerAllowed
        /// </remarks>
        internal static bool DownloadableLicenseOverwriteWithNewerRequiresActivation => false;

        /// <summary>
        /// Defines whether a downloadable license overwrites a primary license that has a
        /// later expiration date, that a new activation is required.  A new activation is
        /// required if the expiration date of the new license comes earlier than the
        /// current license.
        /// </summary>
        /// <remarks>
        /// This property value should return true if DownloadableLicenseOverwriteWithOlderAllowed
        /// returns true, false otherwise.
        /// 
        /// SEE ALSO DownloadableLicenseOverwriteWithOlderAllowed
        /// </remarks>
        internal static bool DownloadableLicenseOverwriteWithOlderRequiresActivation => true;

        /// <summary>
        /// If true, the application can be configured to run using a downloadable license file
        /// that was originally created to distribute a volume license.
        /// </summary>
        internal static bool AllowVolumeLicenseAsPrimaryLicense => false;

        /// <summary>
        /// Gets a default collection of algorithms used to generate system identifiers whose value
        /// must match for manual volume license regeneration.
        /// </summary>
        internal static List<SystemIdentifierAlgorithm> VolumeSystemIdentifierAlgorithms => new List<SystemIdentifierAlgorithm>
            {
                new LicenseIDIdentifierAlgorithm(),
            };
    }
}
