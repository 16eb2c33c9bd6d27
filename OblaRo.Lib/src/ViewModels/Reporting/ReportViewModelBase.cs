/*
 * Backs a report-creation dialog: it offers file-type and filename-format choices, holds an output
 * folder, and gathers the script and deposition media reachable from a set of case records. When
 * the view appears, the dialog works on a clone of InitialSettings and preselects the options that
 * match it. Setting Records starts a background repository search that fills Scripts, Depositions,
 * their short ID summaries and the two Has flags. On a Yes result, ValidateYesResult rejects a
 * folder that can't be used or created, and OnYesResult writes the chosen options into
 * DialogSettings and stores the folder as the case's reports folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Reporting;
#nullable enable

/// <summary>
/// TSettings must be a ReportTypeSettings so this base class can write FilenameFormat and FileType
/// into any report's settings.
/// </summary>
public abstract class ReportViewModelBase<TSettings> : DialogViewModelBase
    where TSettings : ReportTypeSettings
{
    TSettings? _initialSettings;
    TSettings? _dialogSettings;
    Option<FilenameFormat> _selectedFilenameFormat;
    IReadOnlyArray<ICaseRecord> _records;
    IReadOnlyArray<IScriptRecord> _scripts;
    IReadOnlyArray<Deposition> _depositions;
    string _scriptIds;
    string _depositionIds;
    bool _hasScripts;
    bool _hasDepositions;
    Option<FileType> _selectedFileType;
    string _outputFolderPath = string.Empty;

    public ObservableList<Option<FileType>> FileTypes { get; } = new();
    public ObservableList<Option<FilenameFormat>> FilenameFormats { get; } = new();

    public ReportViewModelBase(ICaseContext caseContext, IViewModelContext viewModelContext) : base(viewModelContext)
    {
        CaseContext = caseContext;

        DisplayName = "Create Report";
        // PDF is the only file type offered, so SelectedFileType starts on that single entry;
        // OnViewAppearing selects again later.
        FileTypes.SetItems(
            ReadOnlyArray.AsReadOnlyArray(new[]
            {
                Option.Create("PDF", FileType.Pdf, false)
            })
            );
        SelectedFileType = FileTypes[0];

        FilenameFormats.SetItems(
            ReadOnlyArray.AsReadOnlyArray(new[]
            {
                Option.Create("Media ID", FilenameFormat.Id, false),
                Option.Create("Media ID and Name", FilenameFormat.IdName, false),
                Option.Create("Name", FilenameFormat.Name, false)
            })
            );
    }
    public virtual async Task BrowseForFolder()
    {
        // Browsing starts from the current output path, or from the case reports folder when that
        // path is blank or whitespace.
        var folderPath = string.IsNullOrWhiteSpace(this.OutputFolderPath)
            ? CaseContext.CasePaths.ReportsFolder
            : this.OutputFolderPath;
        var result = await this.NavigationService.ShowOpenFolderDialog(
            folderPath,
            "Choose Output Folder");
        if (result.Result)
        {
            // A confirmed dialog that returns no paths leaves the starting folder in place.
            folderPath = result.Paths.FirstOrDefault() ?? folderPath;
            OutputFolderPath = folderPath;
        }
    }
    protected override async Task<bool> ValidateYesResult()
    {
        var fileManager = ViewModelContext.FileManager;
        if (!fileManager.IsFolderValidOrCreateable(this.OutputFolderPath))
        {
            await NavigationService.ShowWarningDialog(
                $"Please use a different output path.{Str.Nl2}The reports can't be saved to the location specified.",
                "Error",
                false);
            return false;
        }
        return true;
    }
    protected override Task OnYesResult()
    {
        var settings = DialogSettings;
        if (settings is not null)
        {
            // Falls back to the first listed file type when nothing is selected; if the list is
            // also empty, settings.FileType keeps the value from the clone.
            var fileType = (SelectedFileType ?? FileTypes.FirstOrDefault())?.Value;
            var format = SelectedFilenameFormat?.Value ?? FilenameFormat.IdName;
            settings.FilenameFormat = format;
            if (fileType.HasValue)
            {
                settings.FileType = fileType.Value;
            }
        }
        var folderPath = OutputFolderPath;
        // The folder is saved to the case settings even when DialogSettings is null.
        CaseContext.CaseProperties.Settings.FolderPaths.SetFolderPath(CaseFolder.Reports, folderPath, CaseContext, this.ViewModelContext.FileManager);
        return Task.CompletedTask;
    }
    protected override void OnViewAppearing()
    {
        // The dialog edits the object returned by Clone, not InitialSettings. The cast fails at
        // runtime if Clone returns some other settings type.
        var dialogSettings = (TSettings?)this.InitialSettings?.Clone(true);
        DialogSettings = dialogSettings;
        // Each time the view appears, the output folder is reset to the case reports folder, so a
        // folder chosen earlier is discarded.
        OutputFolderPath = CaseContext.CasePaths.ReportsFolder;

        base.OnViewAppearing();
        var filenameFormat = dialogSettings?.FilenameFormat ?? FilenameFormat.IdName;
        // Tries three choices in turn: the saved format, then IdName, then the first entry. The
        // result is null only when the list is empty.
        SelectedFilenameFormat =
            FilenameFormats.FirstOrDefault(f => f.Value == filenameFormat) ??
            FilenameFormats.FirstOrDefault(f => f.Value == FilenameFormat.IdName) ??
            FilenameFormats.FirstOrDefault();
        var fileType = dialogSettings?.FileType ?? FileType.Pdf;
        SelectedFileType =
            FileTypes.FirstOrDefault(f => f.Value == fileType) ??
            FileTypes.FirstOrDefault(f => f.Value == FileType.Pdf) ??
            FileTypes.FirstOrDefault();
    }
    /// <summary>
    /// One read context serves both searches and is disposed in finally, even if a search throws.
    /// If the second search fails, the script properties are already updated and the deposition
    /// properties keep their old values.
    /// </summary>
    protected virtual async Task OnRecordsChanged()
    {
        var repo = await CaseContext.Repository.OpenRead();
        try
        {
            Scripts = await FindMedia<IScriptRecord>(this.Records, repo);
            ScriptIds = GetIds(Scripts);
            HasScripts = Scripts.Count > 0;
            Depositions = await FindMedia<Deposition>(this.Records, repo);
            DepositionIds = GetIds(Depositions);
            HasDepositions = Depositions.Count > 0;
        }
        finally
        {
            repo?.Dispose();
        }
    }
    /// <summary>
    /// Joins IDs with ", " and stops once the text passes 100 characters while records remain. For
    /// example, with 30 records whose text passes 100 at i = 11, remaining = 29 − 11 = 18 and " and
    /// 18 more." is appended. The last record never gets the suffix, and an empty array gives an
    /// empty string.
    /// </summary>
    protected string GetIds(IReadOnlyArray<IL1Media> records)
    {
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < records.Count; i++)
        {
            var scr = records[i];
            if (i > 0)
            {
                sb.Append(", ");
            }
            sb.Append(scr.Id);
            if (sb.Length > 100 && i < records.Count - 1)
            {
                var remaining = (records.Count - 1) - i;
                sb.Append($" and {remaining:N0} more.");
                break;
            }
        }
        return sb.ToString();
    }
    /// <summary>
    /// Passes the same type twice to the two-type search, then narrows the result to TL1Media.
    /// </summary>
    protected async Task<IReadOnlyArray<TL1Media>> FindMedia<TL1Media>(IReadOnlyArray<ICaseRecord> records, IRepositoryReadContext repo) where TL1Media : IL1Media
    {
        return (await FindMedia<TL1Media, TL1Media>(records, repo)).ToReadOnly<TL1Media>();
    }
    /// <summary>
    /// Keeps, in input order, each record that matches either type. A Notebook is expanded
    /// recursively: only its attachment is searched when it has one; otherwise its children are
    /// loaded from repo, unless an attachment is required, in which case it adds nothing. Null or
    /// empty input returns the shared empty array.
    /// </summary>
    protected async Task<IReadOnlyArray<IL1Media>> FindMedia<TL1Media1, TL1Media2>(IReadOnlyArray<ICaseRecord> records, IRepositoryReadContext repo) where TL1Media1 : IL1Media where TL1Media2 : IL1Media
    {
        if (records is null || records.Count == 0)
        {
            return ReadOnlyArray<IL1Media>.Empty;
        }
        var media = new List<IL1Media>();
        foreach (var f in records)
        {
            if (f is TL1Media1 t1)
            {
                media.Add(t1);
            }
            else if (f is TL1Media2 t2)
            {
                media.Add(t2);
            }
            else if (f is Notebook notebook)
            {
                if (notebook.Attachment is not null)
                {
                    // The single attachment is wrapped as a one-element array so that it passes
                    // through the same type checks.
                    media.AddRange(await FindMedia<TL1Media1, TL1Media2>((IReadOnlyArray<ICaseRecord>)ReadOnlyArray.AsReadOnlyArrayOf<IMediaRecord>(notebook.Attachment), repo));
                }
                else if (!notebook.IsAttachmentRequired)
                {
                    var children = await notebook.GetChildren(repo);
                    media.AddRange(await FindMedia<TL1Media1, TL1Media2>(children, repo));
                }
            }
        }
        return media.AsReadOnlyArray();
    }
    protected ICaseContext CaseContext { get; }
    public Option<FileType> SelectedFileType
    {
        get => _selectedFileType;
        set => Notifier.SetProperty(ref _selectedFileType, value, nameof(SelectedFileType));
    }
    public Option<FilenameFormat> SelectedFilenameFormat
    {
        get => _selectedFilenameFormat;
        set => Notifier.SetProperty(ref _selectedFilenameFormat, value, nameof(SelectedFilenameFormat));
    }
    public IReadOnlyArray<IScriptRecord> Scripts
    {
        get => _scripts;
        set => Notifier.SetProperty(ref _scripts, value, nameof(Scripts));
    }
    public IReadOnlyArray<Deposition> Depositions
    {
        get => _depositions;
        set => Notifier.SetProperty(ref _depositions, value, nameof(Depositions));
    }
    public string ScriptIds
    {
        get => _scriptIds;
        set => Notifier.SetProperty(ref _scriptIds, value, nameof(ScriptIds));
    }
    public string DepositionIds
    {
        get => _depositionIds;
        set => Notifier.SetProperty(ref _depositionIds, value, nameof(DepositionIds));
    }
    public TSettings? InitialSettings
    {
        get => _initialSettings;
        set => Notifier.SetProperty(ref _initialSettings, value, nameof(InitialSettings));
    }
    public TSettings? DialogSettings
    {
        get => _dialogSettings;
        set => Notifier.SetProperty(ref _dialogSettings, value, nameof(DialogSettings));
    }
    /// <summary>
    /// Subclasses can override this to hand out something other than the edited DialogSettings.
    /// </summary>
    public virtual TSettings? OutputSettings => DialogSettings;
    public string OutputFolderPath
    {
        get => _outputFolderPath;
        set => Notifier.SetProperty(ref _outputFolderPath, value, nameof(OutputFolderPath));
    }
    public IReadOnlyArray<ICaseRecord> Records
    {
        get => _records;
        set
        {
            // If SetProperty reports no change, no search starts.
            if (!Notifier.SetProperty(ref _records, value, out _, true, nameof(Records))) { return; }
            // The search is not awaited, so Scripts, Depositions and their flags change after this
            // setter returns. Faults are handled through HandleFaulted under the
            // background-operation log aspect.
            OnRecordsChanged().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            OnPropertyChanged(nameof(Records));
        }
    }
    public bool HasScripts
    {
        get => _hasScripts;
        set => Notifier.SetProperty(ref _hasScripts, value, nameof(HasScripts));
    }
    public bool HasDepositions
    {
        get => _hasDepositions;
        set => Notifier.SetProperty(ref _hasDepositions, value, nameof(HasDepositions));
    }
}
