/*
 * Holds application-wide static state: platform and version data, UI preferences, the licensee
 * name and the enabled feature set. Init stores the SKU info and resets the features to that SKU's
 * own list. SetFeatureFlags can then add or remove individual features, and each change to
 * Features recomputes all the HasFeature_ boolean properties. Settable properties raise
 * StaticPropertyChanged only when PropertyHelper.Set reports a change, so bindings on the static
 * members can follow updates. Members that read the SKU return empty defaults until Init has run.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Settings;
using TextAlign = OblaRo.Graphics.Text.TextAlign;

namespace OblaRo;

public static class Globals
{
    #region Fields

    /// <summary>
    /// Stays null until Init, so the SKU-dependent members fall back to empty values or do nothing.
    /// </summary>
    static ISkuInfo? _skuInfo;
    static bool _isPublic;
    static float _uiScale = 1.0f;
    static bool _hasAdmittedExhibits = false;
    static bool _isFullKeyboardNavigationEnabled = false;
    static bool _showWindowControls = true;
    static TextAlign _windowCaptionAlignment = TextAlign.Left;
    static bool _showMenuBarInMainView = true;
    static Encoding _defaultEncoding = Encoding.UTF8;
    static IReadOnlyList<Feature> _features = Array.Empty<Feature>();
    static bool _hasFeature_ContactOnline = false;
    static bool _hasFeature_HelpLinksOnline = false;
    static bool _hasFeature_Licensing_Provider_Oc30 = false;
    static bool _hasFeature_Licensing_Provider_AnyOnline = false;
    static bool _hasFeature_Licensing_Show_Licensee = false;
    static bool _hasFeature_Timelines = false;
    static bool _hasFeature_UpdateOnline = false;
    static bool _hasFeature_Monkey = false;
    static bool _hasFeature_NewGraphics = false;
    static bool _hasFeature_Transcripts_Autosave = false;
    static bool _hasFeature_Transcripts_Autosync = false;
    static bool _hasFeature_Transcripts_Autosync_FreeCredits = false;
    static bool _hasFeature_Transcripts_Autosync_PurchaseCredits = false;
    static bool _hasFeature_Transcripts_Autosync_QCTool = false;
    static bool _hasFeature_Transcripts_Autosync_AdvancedSettings = false;

    #endregion
    #region Non-Observable Fields

    static string _licenseeName = String.Empty;
    static bool _suppressSysInfo;

    #endregion

    #region Observable Properties

    /// <summary>
    /// Static properties have no instance to raise INotifyPropertyChanged, so listeners subscribe
    /// here instead.
    /// </summary>
    public static event EventHandler<PropertyChangedEventArgs>? StaticPropertyChanged;

    #endregion

    #region Construction

    static Globals()
    {
        VersionSuffix = String.Empty;

        Platform = PlatformInfo.Current;

        var assemblyLocation = Assembly.GetExecutingAssembly().Location;
        var versionInfo = FileVersionInfo.GetVersionInfo(assemblyLocation);
        Version = new Version(versionInfo.ProductMajorPart, versionInfo.ProductMinorPart, versionInfo.ProductBuildPart);
    }

    #endregion
    #region SKU

    /// <summary>
    /// The order matters: _skuInfo must be stored before SetFeatureFlags runs, because that method
    /// starts from the SKU's features. Passing no flags leaves exactly the SKU's default feature
    /// set.
    /// </summary>
    public static void Init(ISkuInfo sku, bool isPublic)
    {
        _skuInfo = sku;
        IsPublic = isPublic;
        SetFeatureFlags(Array.Empty<string>());
    }

    /// <summary>
    /// Does nothing when Init has not been called.
    /// </summary>
    public static void SetSkuDefaults(IAppSettings appSettings) => _skuInfo?.SetSkuDefaults(appSettings);

    /// <summary>
    /// Each flag is a feature name with dots in place of underscores, optionally prefixed with "+"
    /// to enable it or "-" to disable it. A flag with no prefix enables the feature. Matching
    /// against the Feature enum ignores case. Unknown names are skipped silently. Each call starts
    /// again from the SKU's own features, so flags from an earlier call are not kept.
    /// </summary>
    public static void SetFeatureFlags(IReadOnlyList<string> flags)
    {
        // Flags that contain underscores are rejected, and so is any flag that maps to a
        // Licensing_Provider_ feature. The licensing provider therefore comes only from the SKU;
        // for example, "+Licensing.Provider.SoloOnline" is ignored.
        var candidateFlags = flags.Where(f => !f.Contains('_') && !f.TrimStart('+', '-').Replace('.', '_').
            StartsWith("Licensing_Provider_"));

        // default flags to SKU's own features
        var features = _skuInfo?.Features.ToList() ?? new List<Feature>();
        
        foreach (var f in candidateFlags) {
            var enable = !f.StartsWith("-");
            var enumName = f.TrimStart('+', '-').Replace('.', '_');
            if (Enum.TryParse<Feature>(enumName, ignoreCase: true, out var result)) {
                if (enable) {
                    // The Contains check prevents duplicates when a flag enables a feature the SKU
                    // already has, such as "+Timelines" on a SKU that includes Timelines.
                    if (!features.Contains(result)) {
                        features.Add(result);
                    }
                }
                else {
                    // Removing a feature that is not present does nothing, so "-Monkey" on a SKU
                    // without Monkey has no effect.
                    features.Remove(result);
                }
            }
        }

        Features = features;    // updates the 'HasFeature_' flags too
    }

    /// <summary>
    /// A linear search over the current list, which is fine for a short list of flags.
    /// </summary>
    public static bool HasFeature(Feature feature) => Features.Contains(feature);

    #endregion
    #region Observable Property Implementation

    /// <summary>
    /// The sender is typeof(Globals) because there is no instance. CallerMemberName supplies the
    /// calling property's name when no name is passed.
    /// </summary>
    static void OnPropertyChanged([CallerMemberName] string propertyName = null!)
    {
        StaticPropertyChanged?.Invoke(typeof(Globals), new PropertyChangedEventArgs(propertyName));
    }

    #endregion
    #region Platform Properties

    /// <summary>
    /// Before Init, this returns Sku.Empty and the product names return empty strings rather than
    /// null.
    /// </summary>
    public static Sku Sku => _skuInfo?.Sku ?? Sku.Empty;

    public static string ProductName => _skuInfo?.ProductName ?? string.Empty;

    public static string ProductNameSuffix => _skuInfo?.ProductNameSuffix ?? string.Empty;

    public static bool HasAdmittedExhibits
    {
        get => _hasAdmittedExhibits;
        set
        {
            if (PropertyHelper.Set(ref _hasAdmittedExhibits, value))
            {
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Uses the runtime platform rather than the build target, so the caption matches the keyboard
    /// of the machine the app is running on.
    /// </summary>
    public static string AltKeyCaption => IsPlatformRuntimeMacOs ? "Option" : "Alt";

    #endregion
    #region UI Properties

    public static bool IsPublic
    {
        get => _isPublic;
        set
        {
            if (PropertyHelper.Set(ref _isPublic, value))
            {
                OnPropertyChanged();
            }
        }
    }

    public static float UIScale 
    { 
        get => _uiScale; 
        set 
        {
            // UIScaleInverse is derived from this value, so a notification is raised for it as
            // well.
            if (PropertyHelper.Set(ref _uiScale, value))
            {
                OnPropertyChanged(nameof(UIScaleInverse));
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// A scale treated as zero yields 1 instead of dividing by zero. For example, a UIScale of 2
    /// gives 0.5, and a UIScale of 0 gives 1.
    /// </summary>
    public static float UIScaleInverse => UIScale.IsEquivalent(0f) ? 1f : 1f / UIScale;

    public static Encoding DefaultEncoding 
    { 
        get => _defaultEncoding; 
        set 
        {
            if (PropertyHelper.Set(ref _defaultEncoding, value))
            {
                OnPropertyChanged();
            }
        }
    }

    public static bool IsFullKeyboardNavigationEnabled 
    { 
        get => _isFullKeyboardNavigationEnabled; 
        set 
        {
            if (PropertyHelper.Set(ref _isFullKeyboardNavigationEnabled, value))
            {
                OnPropertyChanged();
            }
        }
    }
    
    public static bool ShowWindowControls 
    { 
        get => _showWindowControls; 
        set 
        {
            if (PropertyHelper.Set(ref _showWindowControls, value))
            {
                OnPropertyChanged();
            }
        }
    }

    public static bool ShowMenuBarInMainView
    {
        get => _showMenuBarInMainView;
        set
        {
            if (PropertyHelper.Set(ref _showMenuBarInMainView, value))
            {
                OnPropertyChanged();
            }
        }
    }

    public static TextAlign WindowCaptionAlignment
    {
        get => _windowCaptionAlignment;
        set
        {
            // Both derived alignment booleans are notified before the property itself. Changing
            // from Left to Center flips both of them.
            if (PropertyHelper.Set(ref _windowCaptionAlignment, value))
            {
                OnPropertyChanged(nameof(IsWindowCaptionAlignmentLeft));
                OnPropertyChanged(nameof(IsWindowCaptionAlignmentCenter));
                OnPropertyChanged();
            }
        }
    }
    public static bool IsWindowCaptionAlignmentLeft => WindowCaptionAlignment == TextAlign.Left;
    
    public static bool IsWindowCaptionAlignmentCenter => WindowCaptionAlignment == TextAlign.Center;

    #endregion
    #region Misc Platform Properties

    /// <summary>
    /// Set once in the static constructor from PlatformInfo.Current and never changed afterwards.
    /// </summary>
    public static PlatformInfo Platform { get; }

    /// <summary>
    /// The Target checks describe the platform the build targets, while the Runtime checks below
    /// describe the platform the app is actually running on.
    /// </summary>
    public static bool IsPlatformTargetMacOs => Platform.Target.IsMacOs;
    
    public static bool IsPlatformTargetWindows => Platform.Target.IsWindows;
    
    public static bool IsPlatformRuntimeMacOs => Platform.Runtime.IsMacOs;
    
    public static bool IsPlatformRuntimeWindows => Platform.Runtime.IsWindows;

    #endregion
    #region Content Properties
    
    public static string LicenseeName
    {
        get => _licenseeName;
        set
        {
            if (PropertyHelper.Set(ref _licenseeName, value))
            {
                OnPropertyChanged();
            }
        }
    }

    #endregion
    #region Version Properties

    public static Version Version { get; }

    public static string VersionSuffix { get; }

    #endregion
    #region Uncategorized Properties

    public static bool SuppressSystemInfo 
    { 
        get => _suppressSysInfo;
        set
        {
            if (PropertyHelper.Set(ref _suppressSysInfo, value))
            {
                OnPropertyChanged();
            }
        }
    }

    #endregion
    #region Features Flags

    /// <summary>
    /// Can only be set through SetFeatureFlags, which Init also calls.
    /// </summary>
    public static IReadOnlyList<Feature> Features 
    { 
        get => _features; 
        // The HasFeature_ flags below are recomputed on every assignment, even when
        // PropertyHelper.Set reports no change. Each flag raises its own notification only when
        // its value actually changes.
        private set {
            if (PropertyHelper.Set(ref _features, value)) {
                OnPropertyChanged();
            }
            HasFeature_Contact_Online = HasFeature(Feature.Contact_Online);
            // Either the dynamic or the static online help-link feature turns this flag on.
            HasFeature_HelpLinks_Online = HasFeature(Feature.HelpLinks_OnlineDynamic) || HasFeature(Feature.HelpLinks_OnlineStatic);
            // Only SoloOnline counts toward this flag; the Oc30 key variants feed a separate flag.
            HasFeature_Licensing_Provider_AnyOnline = HasFeature(Feature.Licensing_Provider_SoloOnline);
            // Any one of the three Oc30 key variants (name, email, or name-or-email) turns this
            // flag on.
            HasFeature_Licensing_Provider_Oc30 = HasFeature(Feature.Licensing_Provider_Oc30NameKey) ||
                HasFeature(Feature.Licensing_Provider_Oc30EmailKey) || HasFeature(Feature.Licensing_Provider_Oc30NameOrEmailKey);
            HasFeature_Licensing_ShowLicensee = HasFeature(Feature.Licensing_ShowLicensee);
            HasFeature_Monkey = HasFeature(Feature.Monkey);
            HasFeature_Timelines = HasFeature(Feature.Timelines);
            HasFeature_Transcripts_Autosave = HasFeature(Feature.Transcripts_Autosave);
            HasFeature_Transcripts_Autosync = HasFeature(Feature.Transcripts_Autosync);
            HasFeature_Transcripts_Autosync_QCTool = HasFeature(Feature.Transcripts_Autosync_QCTool);
            HasFeature_Transcripts_Autosync_FreeCredits = HasFeature(Feature.Transcripts_Autosync_FreeCredits);
            HasFeature_Transcripts_Autosync_PurchaseCredits = HasFeature(Feature.Transcripts_Autosync_PurchaseCredits);
            HasFeature_Transcripts_Autosync_AdvancedSettings = HasFeature(Feature.Transcripts_Autosync_AdvancedSettings);
            HasFeature_Updates_Online = HasFeature(Feature.Updates_Online);
            HasFeature_NewGraphics = HasFeature(Feature.NewGraphics);
        }
    }

    public static bool HasFeature_Transcripts_Autosave
    {
        get => _hasFeature_Transcripts_Autosave;
        // The setters of the HasFeature_ flags are private, so their values follow Features and
        // cannot be set from outside this class.
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_Transcripts_Autosave, value))
            {
                OnPropertyChanged();
            }
        }
    }

    public static bool HasFeature_Transcripts_Autosync
    {
        get => _hasFeature_Transcripts_Autosync;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_Transcripts_Autosync, value))
            {
                OnPropertyChanged();
            }
        }
    }

    public static bool HasFeature_Transcripts_Autosync_QCTool
    {
        get => _hasFeature_Transcripts_Autosync_QCTool;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_Transcripts_Autosync_QCTool, value))
            {
                OnPropertyChanged();
            }
        }
    }

    public static bool HasFeature_Transcripts_Autosync_FreeCredits
    {
        get => _hasFeature_Transcripts_Autosync_FreeCredits;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_Transcripts_Autosync_FreeCredits, value))
            {
                OnPropertyChanged();
            }
        }
    }

    public static bool HasFeature_Transcripts_Autosync_PurchaseCredits
    {
        get => _hasFeature_Transcripts_Autosync_PurchaseCredits;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_Transcripts_Autosync_PurchaseCredits, value))
            {
                OnPropertyChanged();
            }
        }
    }

    public static bool HasFeature_Transcripts_Autosync_AdvancedSettings
    {
        get => _hasFeature_Transcripts_Autosync_AdvancedSettings;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_Transcripts_Autosync_AdvancedSettings, value))
            {
                OnPropertyChanged();
            }
        }
    }

    public static bool HasFeature_NewGraphics
    {
        get => _hasFeature_NewGraphics;
        private set
        {
            if (PropertyHelper.Set(ref _hasFeature_NewGraphics, value))
            {
                OnPropertyChanged();
            }
        }
    }

    public static bool HasFeature_Monkey {
        get => _hasFeature_Monkey;
        private set {
            if (PropertyHelper.Set(ref _hasFeature_Monkey, value)) {
                OnPropertyChanged();
            }
        }
    }

    public static bool HasFeature_HelpLinks_Online {
        get => _hasFeature_HelpLinksOnline;
        private set {
            if (PropertyHelper.Set(ref _hasFeature_HelpLinksOnline, value)) {
                OnPropertyChanged();
            }
        }
    }

    public static bool HasFeature_Contact_Online {
        get => _hasFeature_ContactOnline;
        private set {
            if (PropertyHelper.Set(ref _hasFeature_ContactOnline, value)) {
                OnPropertyChanged();
            }
        }
    }

    public static bool HasFeature_Updates_Online {
        get => _hasFeature_UpdateOnline; 
        private set {
            if (PropertyHelper.Set(ref _hasFeature_UpdateOnline, value)) {
                OnPropertyChanged();
            }
        }
    }

    public static bool HasFeature_Timelines {
        get => _hasFeature_Timelines; 
        private set {
            if (PropertyHelper.Set(ref _hasFeature_Timelines, value)) {
                OnPropertyChanged();
            }
        }
    }

    public static bool HasFeature_Licensing_ShowLicensee {
        get => _hasFeature_Licensing_Show_Licensee; 
        private set {
            if (PropertyHelper.Set(ref _hasFeature_Licensing_Show_Licensee, value)) {
                OnPropertyChanged();
            }
        }
    }

    public static bool HasFeature_Licensing_Provider_AnyOnline { 
        get => _hasFeature_Licensing_Provider_AnyOnline; 
        private set {
            if (PropertyHelper.Set(ref _hasFeature_Licensing_Provider_AnyOnline, value)) {
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// True when any Oc30 key variant is present in Features, as computed in the Features setter.
    /// </summary>
    public static bool HasFeature_Licensing_Provider_Oc30 { 
        get => _hasFeature_Licensing_Provider_Oc30; 
        private set {
            if (PropertyHelper.Set(ref _hasFeature_Licensing_Provider_Oc30, value)) {
                OnPropertyChanged();
            }
        }
    }

    #endregion
}
