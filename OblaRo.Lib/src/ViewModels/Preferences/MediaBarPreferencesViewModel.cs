/*
 * Backs the media bar preferences pane with one bound property per setting. Most properties come
 * from MediaBarSettings, and AutoUpdateDocuments comes from the media registration settings.
 * Reload copies the live settings into the properties, and SaveChangesInternal writes them back.
 * IsDirty runs that same writer against clones, so the dirty check uses exactly the save mapping.
 * Each Handle...DefaultClick method loads a default settings object and resets only one group of
 * properties, leaving saving to SaveChanges.
 */
using OblaRo.Extensions;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Preferences;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IMediaBarPreferencesViewModel))]
public sealed class MediaBarPreferencesViewModel : PreferencesPaneViewModelBase, IMediaBarPreferencesViewModel
{
    /// <summary>
    /// Backing fields for the bound properties below; the numeric setters clamp before storing.
    /// </summary>
    private int _mediaTreeNodeInitialBatchSize;
    private bool _isTypeToSelectEnabled;
    private bool _showTargetNotebookAddsWhilePresenting;
    private double _mediaScriptWaitSeconds;
    private bool _mediaScriptAutoAdvance;
    private int _searchMaxResultCount;
    private bool _autoOptimizeSlowDocs;
    private bool _autoUpdateDocuments;

    public MediaBarPreferencesViewModel(IPreferencesViewModelContext viewModelContext) : base(viewModelContext)
    {
        DisplayName = "Media Bar";
    }

    /// <summary>
    /// Default values still pass through the setters, so they are clamped like user input.
    /// </summary>
    public async Task HandleNavigationAndSearchDefaultClick()
    {
        var defaultSettings = await GetDefaults();
        var defaultMediaBarSettings = defaultSettings.MediaBar;
        IsTypeToSelectEnabled = defaultMediaBarSettings.IsTypeToSelectEnabled;
        SearchMaxResultCount = defaultMediaBarSettings.SearchMaxResultCount;
    }

    public async Task HandleMediaScriptsDefaultClick()
    {
        var defaultSettings = await GetDefaults();
        var defaultMediaBarSettings = defaultSettings.MediaBar;
        MediaScriptAutoAdvance = defaultMediaBarSettings.MediaScriptAutoAdvanceDefault;
        // For example, a 2.5-second default wait shows as 2.5, then the setter clamps it into 0 to
        // 3600.
        MediaScriptWaitSeconds = (float)defaultMediaBarSettings.MediaScriptWaitTimeDefault.TotalSeconds;
    }

    public async Task HandleNotebooksDefaultClick()
    {
        var defaultSettings = await GetDefaults();
        var defaultMediaBarSettings = defaultSettings.MediaBar;
        // The notebook setting is an enum shown as a checkbox: true means
        // ScrollToManuallyAddedItems, and saving maps false to ScrollToManuallyAddedItemsIfNotPresenting.
        ShowTargetNotebookAddsWhilePresenting = defaultMediaBarSettings.AddToTargetNotebookBehavior == MediaBarAddToTargetNotebookBehavior.ScrollToManuallyAddedItems;
    }

    public async Task HandleDocumentsDefaultClick()
    {
        var defaultSettings = await GetDefaults();
        var defaultMediaBarSettings = defaultSettings.MediaBar;
        AutoOptimizeSlowDocs = defaultMediaBarSettings.AutoOptimizeSlowDocs;
        // This value is read from MediaRegistration, not MediaBar, matching where Reload reads it
        // and SaveChangesInternal writes it.
        AutoUpdateDocuments = defaultSettings.MediaRegistration.AutoUpdateDocuments;
    }

    /// <summary>
    /// The setters clamp as values load, so an out-of-range stored number shows clamped. Because
    /// the clamped value differs from the stored one, IsDirty reports the pane dirty right after
    /// loading.
    /// </summary>
    public override Task Reload(bool reloadCaseSettings)
    {
        return TaskHelper.InvokeAndReturnAsTask(() =>
        {
            var mediaBar = this.ViewModelContext.AppSettings.MediaBar;

            MediaTreeNodeInitialBatchSize = mediaBar.MediaTreeNodeInitialBatchSize;
            IsTypeToSelectEnabled = mediaBar.IsTypeToSelectEnabled;
            ShowTargetNotebookAddsWhilePresenting = mediaBar.AddToTargetNotebookBehavior == MediaBarAddToTargetNotebookBehavior.ScrollToManuallyAddedItems;
            // For example, a stored 90-second TimeSpan shows as 90, and SaveChangesInternal turns
            // it back with TimeSpan.FromSeconds.
            MediaScriptWaitSeconds = mediaBar.MediaScriptWaitTimeDefault.TotalSeconds;
            MediaScriptAutoAdvance = mediaBar.MediaScriptAutoAdvanceDefault;
            SearchMaxResultCount = mediaBar.SearchMaxResultCount;
            AutoOptimizeSlowDocs = mediaBar.AutoOptimizeSlowDocs;
            AutoUpdateDocuments = this.ViewModelContext.AppSettings.MediaRegistration.AutoUpdateDocuments;
        });
    }

    public override bool Validate()
    {
        return true;
    }

    /// <summary>
    /// Writes straight into the settings objects held by the context.
    /// </summary>
    public override Task SaveChanges()
    {
        var mediaBar = ViewModelContext.AppSettings.MediaBar;
        var mediaReg = ViewModelContext.AppSettings.MediaRegistration;
        return SaveChangesInternal(mediaBar, mediaReg);
    }

    /// <summary>
    /// Shared by SaveChanges and IsDirty, so a new property must be written here to be saved and to
    /// count toward dirtiness. The notebook checkbox stores only two enum values, so after a save
    /// any other stored value becomes ScrollToManuallyAddedItemsIfNotPresenting.
    /// </summary>
    private Task SaveChangesInternal(MediaBarSettings settings, RegistrationSettings regSettings)
    {
        settings.MediaTreeNodeInitialBatchSize = MediaTreeNodeInitialBatchSize;
        settings.IsTypeToSelectEnabled = IsTypeToSelectEnabled;
        settings.AddToTargetNotebookBehavior = ShowTargetNotebookAddsWhilePresenting ? MediaBarAddToTargetNotebookBehavior.ScrollToManuallyAddedItems : MediaBarAddToTargetNotebookBehavior.ScrollToManuallyAddedItemsIfNotPresenting;
        settings.MediaScriptWaitTimeDefault = TimeSpan.FromSeconds(MediaScriptWaitSeconds);
        settings.MediaScriptAutoAdvanceDefault = MediaScriptAutoAdvance;
        settings.SearchMaxResultCount = SearchMaxResultCount;
        settings.AutoOptimizeSlowDocs = AutoOptimizeSlowDocs;
        regSettings.AutoUpdateDocuments = AutoUpdateDocuments;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Clones both settings objects, writes the current properties into the clones and compares
    /// each clone with its original; if either differs, the pane is dirty. The originals are not
    /// written here. For example, changing only SearchMaxResultCount from 100 to 200 makes barDirty
    /// true and regDirty false.
    /// </summary>
    public override async Task<bool> IsDirty()
    {
        var originalBarSettings = ViewModelContext.AppSettings.MediaBar;
        var originalRegSettings = ViewModelContext.AppSettings.MediaRegistration;

        var currentBarSettings = originalBarSettings.Clone(true);
        var currentRegSettings = originalRegSettings.Clone(true);

        await SaveChangesInternal(currentBarSettings, currentRegSettings);

        var barDirty = !originalBarSettings.IsEquivalent(currentBarSettings);
        var regDirty = !originalRegSettings.IsEquivalent(currentRegSettings);
        return barDirty || regDirty;
    }

    public int MediaTreeNodeInitialBatchSize
    {
        get => _mediaTreeNodeInitialBatchSize;
        // Clamped to 1 through 1000000000, so 0 or a negative value stores 1.
        set => Notifier.SetProperty(ref _mediaTreeNodeInitialBatchSize, value.Constrain(1, 1000000000));
    }

    public bool IsTypeToSelectEnabled
    {
        get => _isTypeToSelectEnabled;
        set => Notifier.SetProperty(ref _isTypeToSelectEnabled, value);
    }

    public bool ShowTargetNotebookAddsWhilePresenting
    {
        get => _showTargetNotebookAddsWhilePresenting;
        set => Notifier.SetProperty(ref _showTargetNotebookAddsWhilePresenting, value);
    }

    public double MediaScriptWaitSeconds
    {
        get => _mediaScriptWaitSeconds;
        // Clamped to 0 through 3600 seconds, so entering 5000 stores 3600.
        set => Notifier.SetProperty(ref _mediaScriptWaitSeconds, value.Constrain(0d, 3600d));
    }

    public bool MediaScriptAutoAdvance
    {
        get => _mediaScriptAutoAdvance;
        set => Notifier.SetProperty(ref _mediaScriptAutoAdvance, value);
    }

    public int SearchMaxResultCount
    {
        get => _searchMaxResultCount;
        // Same 1 through 1000000000 clamp as the batch size.
        set => Notifier.SetProperty(ref _searchMaxResultCount, value.Constrain(1, 1000000000));
    }

    public bool AutoOptimizeSlowDocs
    {
        get => _autoOptimizeSlowDocs;
        set => Notifier.SetProperty(ref _autoOptimizeSlowDocs, value);
    }

    public bool AutoUpdateDocuments
    {
        get => _autoUpdateDocuments;
        set => Notifier.SetProperty(ref _autoUpdateDocuments, value);
    }
}
