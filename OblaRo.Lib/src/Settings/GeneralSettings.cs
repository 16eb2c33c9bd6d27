/*
 * Holds application-wide settings: color palettes, recent case paths, temp and settings file
 * paths, a shared-case activity notify threshold, feature flags and default activity log aspects.
 * Scalar setters route through the Notifier. FeatureFlags also raises its own FeatureFlagsChanged
 * event whenever SetProperty reports a change.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;

namespace OblaRo.Settings;

public class GeneralSettings : Settings<GeneralSettings>
{
    string _tempFolderPath = null!;
    TimeSpan _sharedCaseActivityNotifyThreshold;
    IReadOnlyArray<string> _featureFlags = ReadOnlyArray<string>.Empty;
    string _settingsFilePath = null!;
    
    IReadOnlyList<LogAspect> _defaultCaseActivityLogAspects = Array.Empty<LogAspect>();

    public ObservableList<Color> Colors { get; } = new();

    public ObservableList<Color> CustomColors { get; } = new();

    public IObservableList<string> RecentCasePaths { get; } = new ObservableList<string>();

    public string TempFolderPath
    {
        get => _tempFolderPath;
        set => this.Notifier.SetProperty(ref _tempFolderPath , value);
    }

    public string SettingsFilePath
    {
        get => _settingsFilePath;
        set => this.Notifier.SetProperty(ref _settingsFilePath , value);
    }

    public TimeSpan SharedCaseActivityNofifyThreshold
    {
        get => _sharedCaseActivityNotifyThreshold;
        set => this.Notifier.SetProperty(ref _sharedCaseActivityNotifyThreshold , value);
    }

    public event EventHandler? FeatureFlagsChanged;

    public IReadOnlyArray<string> FeatureFlags
    {
        get => _featureFlags;
        set
        {
            // When SetProperty reports no change, nothing is raised. Otherwise FeatureFlagsChanged
            // fires before the general property-changed notification.
            if (!this.Notifier.SetProperty(ref _featureFlags , value , out _ , true))
                return;
            
            FeatureFlagsChanged?.Invoke(this , EventArgs.Empty);
            this.OnPropertyChanged();
        }
    }

    public IReadOnlyList<LogAspect> DefaultCaseActivityLogAspects
    {
        get => _defaultCaseActivityLogAspects; 
        set
        {
            if (!this.Notifier.SetProperty(ref _defaultCaseActivityLogAspects , value , out _ , true))
                return;
            
            this.OnPropertyChanged();
        }
    }
    

    /// <summary>
    /// SetDefaults is sealed, so this call from the constructor always runs the body below.
    /// </summary>
    public GeneralSettings() => SetDefaults();

    public override sealed void SetDefaults()
    {
        // Colors is refilled from the common palette, but CustomColors is not cleared, so custom
        // entries survive a reset.
        this.Colors.SetItems(OblaRo.Graphics.Colors.Common);
        this.RecentCasePaths.Clear();
        this.SettingsFilePath = null!;
        this.TempFolderPath = null!;
        this.SharedCaseActivityNofifyThreshold = TimeSpan.FromMinutes(15);
        this.FeatureFlags = ReadOnlyArray<string>.Empty;
        this.DefaultCaseActivityLogAspects = Array.Empty<LogAspect>();
    }

    /// <summary>
    /// Only FeatureFlags and DefaultCaseActivityLogAspects decide the result, compared item by item
    /// in order. For example, flags [a, b] and [b, a] are not equivalent. The tolerance argument
    /// and the path, color and threshold values play no part.
    /// </summary>
    public override bool IsEquivalent(object other , Tolerance tolerance)
    {
        if (other is not GeneralSettings typed)
            return false;

        if (!typed.FeatureFlags.SequenceEqual(this.FeatureFlags))
            return false;

        if (!typed.DefaultCaseActivityLogAspects.SequenceEqual(this.DefaultCaseActivityLogAspects))
            return false;

        return true;
    }

    /// <summary>
    /// Copies the paths, flags, threshold and aspects but not Colors or CustomColors. deepCopy has
    /// no effect, and the two list-valued properties are handed to the destination's setters as
    /// they are.
    /// </summary>
    public override void CopyTo(GeneralSettings destination, bool deepCopy = false)
    {
        destination.RecentCasePaths.SetItems(this.RecentCasePaths.ReadOnly);
        destination.TempFolderPath = this.TempFolderPath;
        destination.SettingsFilePath = this.SettingsFilePath;
        destination.FeatureFlags = this.FeatureFlags;
        destination.SharedCaseActivityNofifyThreshold = this.SharedCaseActivityNofifyThreshold;
        destination.DefaultCaseActivityLogAspects =this.DefaultCaseActivityLogAspects;
    }
}
