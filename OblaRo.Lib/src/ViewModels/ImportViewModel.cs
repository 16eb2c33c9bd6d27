/*
 * Drives the import dialog. It loads the saved import options when the view appears, sets the
 * title and shows or hides groups of options according to the chosen format, and writes the
 * options back to the shared settings when the user confirms. Changing Format, Paths or
 * ImportParent recomputes which groups are visible. Choosing the delimiter option whose value is
 * null reveals the custom delimiter box. The file manager is only created the first time
 * FileManager is read.
 */
#nullable enable annotations

using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.WebSockets;
using System.Threading.Tasks;

using Autofac.Core;

using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.IO;
using OblaRo.IO.Import;
using OblaRo.Services;
using OblaRo.Settings;

#nullable restore

namespace OblaRo.ViewModels;

/// <summary>
/// Registered per dependency, so each resolution gets its own dialog instance.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IImportViewModel))]
public class ImportViewModel : DialogViewModelBase, IImportViewModel
{
    #region Fields

    private readonly Lazy<IFileManager> _fileManager;
    private bool _isDelimiterVisible;
    private bool _isCustomDelimiterVisible;
    private bool _areBatesNumberOptionsVisible;
    private bool _areUpdateOptionsVisible;
    private bool _areTranscriptOptionsVisible;
    private string? _customDelimiter;
    private Option<string>? _selectedDelimiter;
    private bool _assignBatesToEnd;
    private bool _skipExistingBates;
    private bool _warnOnDupeBates;
    private bool _updateIfExists;
    private bool _backupBeforeUpdating;
    private ImportFormat _format;
    private IReadOnlyArray<string>? _paths;
    private IParentRecord? _importParent;

    #endregion

    public ImportViewModel(Lazy<IFileManager> fileManager, IViewModelContext viewModelContext) : base(viewModelContext)
    {
        _fileManager = fileManager;
        // A starting title only; UpdateOptions replaces it once a format is applied.
        DisplayName = "Import";
    }

    #region Service Properties

    public IFileManager FileManager => _fileManager.Value;
    /// <summary>
    /// Reads and writes go straight to the application's import settings, so values written in
    /// OnYesResult are seen by anything else that reads these settings.
    /// </summary>
    public ImportSettings Settings => OblaRoContext.AppSettings.Import;

    #endregion

    #region Properties

    public ImportFormat Format
    {
        get => _format;
        set
        {
            // Returns early when SetProperty reports no change; otherwise the option groups are
            // recomputed before the change is announced again.
            if (!Notifier.SetProperty(ref _format, value, out _, true, nameof(Format))) return;
            UpdateOptions();

            OnPropertyChanged(nameof(Format));
        }
    }

    public IReadOnlyArray<string>? Paths
    {
        get => _paths;
        set
        {
            if (!Notifier.SetProperty(ref _paths, value, out _, true, nameof(Paths))) return;
            // UpdateOptions reads only Format, so a change of Paths re-applies the same title and
            // groups for the current format.
            UpdateOptions();

            OnPropertyChanged(nameof(Paths));
        }
    }

    public IParentRecord? ImportParent
    {
        get => _importParent;
        set
        {
            if (!Notifier.SetProperty(ref _importParent, value, out _, true, nameof(ImportParent))) return;
            UpdateOptions();

            OnPropertyChanged(nameof(ImportParent));
        }
    }

    public Option<string>? SelectedDelimiter
    {
        get => _selectedDelimiter;
        set
        {
            if (!Notifier.SetProperty(ref _selectedDelimiter, value, out _, true, nameof(SelectedDelimiter))) return;

            // The option with a null Value stands for a custom delimiter. Selecting it shows the
            // custom text box, while any other option or a null selection hides it.
            IsCustomDelimiterVisible = value is { Value: null };
            OnPropertyChanged(nameof(SelectedDelimiter));
        }
    }

    public bool IsDelimiterVisible
    {
        get => _isDelimiterVisible;
        set => Notifier.SetProperty(ref _isDelimiterVisible, value);
    }

    public string? CustomDelimiter
    {
        get => _customDelimiter;
        set => Notifier.SetProperty(ref _customDelimiter, value);
    }

    public bool IsCustomDelimiterVisible
    {
        get => _isCustomDelimiterVisible;
        set => Notifier.SetProperty(ref _isCustomDelimiterVisible, value);
    }

    public bool AreBatesNumberOptionsVisible
    {
        get => _areBatesNumberOptionsVisible;
        set => Notifier.SetProperty(ref _areBatesNumberOptionsVisible, value);
    }

    public bool AreUpdateOptionsVisible
    {
        get => _areUpdateOptionsVisible;
        set => Notifier.SetProperty(ref _areUpdateOptionsVisible, value);
    }

    public bool AreTranscriptOptionsVisible
    {
        get => _areTranscriptOptionsVisible;
        set => Notifier.SetProperty(ref _areTranscriptOptionsVisible, value);
    }

    public bool AssignBatesToEnd
    {
        get => _assignBatesToEnd;
        set => Notifier.SetProperty(ref _assignBatesToEnd, value);
    }

    public bool WarnOnDupeBates
    {
        get => _warnOnDupeBates;
        set => Notifier.SetProperty(ref _warnOnDupeBates, value);
    }

    public bool SkipExistingBates
    {
        get => _skipExistingBates;
        set => Notifier.SetProperty(ref _skipExistingBates, value);
    }

    public bool UpdateIfExists
    {
        get => _updateIfExists;
        set => Notifier.SetProperty(ref _updateIfExists, value);
    }

    public bool BackupBeforeUpdating
    {
        get => _backupBeforeUpdating;
        set => Notifier.SetProperty(ref _backupBeforeUpdating, value);
    }

    /// <summary>
    /// Both are derived from Format on each read and raise no change notification of their own.
    /// </summary>
    public bool IsDesignationScript => Format.IsDesignationScript();
    public bool IsMediaScript => Format.IsMediaScript();

    #endregion

    #region Methods

    protected void UpdateOptions()
    {
        // Every group is hidden first so that only the ones turned on for the new format stay
        // visible; the button caption is the same for every format.
        AreUpdateOptionsVisible = false;
        AreBatesNumberOptionsVisible = false;
        AreTranscriptOptionsVisible = false;
        IsDelimiterVisible = false;
        YesOkCaption = "Begin Import";

        // The switch matches on the value GetTypeFlag returns for Format, not on Format itself.
        switch (Format.GetTypeFlag())
        {
            case ImportFormat.DesignationScripts:
                DisplayName = "Import Designations";
                AreUpdateOptionsVisible = true;
                break;

            case ImportFormat.MediaNames:
                DisplayName = "Import Names";
                IsDelimiterVisible = true;
                break;

            case ImportFormat.MediaBatesNumbers:
                DisplayName = "Import Bates Numbers";
                // Bates number imports show both their own options and the delimiter choice.
                AreBatesNumberOptionsVisible = true;
                IsDelimiterVisible = true;
                break;

            case ImportFormat.MediaScripts:
                DisplayName = "Import Media Scripts";
                AreUpdateOptionsVisible = true;
                break;

            case ImportFormat.Transcripts:
                DisplayName = "Import Transcripts";
                AreTranscriptOptionsVisible = true;
                break;

            // Notebooks and any unlisted value are not handled here: closing with No is started
            // without being awaited, any fault is routed to the background-operation log, and
            // Guard.ThrowUnexpected is then called.
            case ImportFormat.Notebooks:
            default:
                DisplayName = "Import";
                TryClose(DialogResult.No).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                Guard.ThrowUnexpected();
                break;
        }
    }

    protected override void OnViewAppearing()
    {
        base.OnViewAppearing();

        CustomDelimiter = Settings.CustomDelimiter;
        // Picks the option whose value equals the saved delimiter, else the first option, else
        // null when there are no options. A saved null delimiter selects the custom option.
        SelectedDelimiter = Settings.DelimiterOptions.FirstOrDefault(d =>
            d?.Value == Settings.Delimiter) ?? Settings.DelimiterOptions.FirstOrDefault();
        AssignBatesToEnd = Settings.AssignBatesNumbersToEnd;
        SkipExistingBates = Settings.SkipExistingBatesNumbers;
        WarnOnDupeBates = Settings.WarnOnDuplicateBatesNumbers;
        UpdateIfExists = Settings.UpdateExistingRecords;
        BackupBeforeUpdating = Settings.CreateBackupWhenUpdating;

        // Runs after loading so that the title and visible groups match Format even when no setter
        // above changed it.
        UpdateOptions();
    }

    protected override Task OnYesResult()
    {
        // A null custom delimiter or no selection keeps the saved value rather than clearing it;
        // the custom option's null value is saved as is.
        Settings.CustomDelimiter = CustomDelimiter ?? Settings.CustomDelimiter;
        Settings.Delimiter = SelectedDelimiter is null ? Settings.Delimiter : SelectedDelimiter.Value;
        // The flags are copied unconditionally, since they have no unset state that could mean
        // keep the saved value.
        Settings.AssignBatesNumbersToEnd = AssignBatesToEnd;
        Settings.SkipExistingBatesNumbers = SkipExistingBates;
        Settings.WarnOnDuplicateBatesNumbers = WarnOnDupeBates;
        Settings.CreateBackupWhenUpdating = BackupBeforeUpdating;
        Settings.UpdateExistingRecords = UpdateIfExists;

        // All settings are written synchronously before the already-completed task is returned.
        return Task.CompletedTask;
    }

    #endregion
}
