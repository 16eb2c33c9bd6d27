/*
 * Shows the properties of the selected case record in three lists: media, database and file.
 * Selection messages, the view appearing and change events on the tracked record all lead to
 * RefreshSelection. RefreshSelection picks a record and passes it to SetActiveRecord, which holds
 * the case, opens a read repository and runs the three Refresh methods. Each Refresh method builds
 * values with a type-specific builder and merges them into its list through SetProperties.
 * ActiveRecord subscribes to the tracked record's events, so a change elsewhere starts another
 * refresh that drops pending view edits, and SaveChanges writes a record back only while it is
 * still the active one.
 */
using System.IO;
using Humanizer.Bytes;
using MvvmCross.Binding.Extensions;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Transcripts;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

/// <summary>
/// The registration exposes the type as IPropertiesViewModel with SingleInstance scope, so the
/// cached Users and the active record are shared by every consumer of that interface.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, new[] { typeof(IPropertiesViewModel) })]
public class PropertiesViewModel : DockableViewModelBase, IPropertiesViewModel
{
    // Backing Fields

    private readonly Func<IDateTimePromptDialogViewModel> _dateTimePrompt;
    private bool _hasMediaProperties;
    private bool _hasDatabaseProperties;
    private bool _hasFileProperties;
    // Record whose change events are subscribed; for a notebook with an attachment this is the
    // attachment, not the selected notebook, as set in SetActiveRecord.
    private ICaseRecord? _activeRecord;

    // Properties

    public ObservableList<PropertyValue> FilePropertyValues { get; } = [];
    public ObservableList<PropertyValue> MediaPropertyValues { get; } = [];
    public ObservableList<PropertyValue> DatabasePropertyValues { get; } = [];

    // Cache of all users of the open case, filled lazily by GetUser and set to null in
    // OnCaseClosed so it never outlives the case it was read from.
    private IReadOnlyArray<OblaRo.Models.User>? Users { get; set; }

    public ITranscriptToolkit TranscriptToolkit { get; }
    public IMediaContext MediaContext { get; }

    public bool HasDatabaseProperties
    {
        get => _hasDatabaseProperties;
        set => Notifier.SetProperty(ref _hasDatabaseProperties, value);
    }

    public bool HasMediaProperties
    {
        get => _hasMediaProperties;
        set => Notifier.SetProperty(ref _hasMediaProperties, value);
    }

    public bool HasFileProperties
    {
        get => _hasFileProperties;
        set => Notifier.SetProperty(ref _hasFileProperties, value);
    }

    public ICaseRecord? ActiveRecord
    {
        get => _activeRecord;
        private set
        {
            // A false result means the value did not change, so no handlers are moved and no
            // notification is raised. The out value is treated as the record held before: its
            // handlers are detached before the new record's are attached, so at most one record
            // feeds HandleActiveRecordChanged at a time.
            if (!Notifier.SetProperty(ref _activeRecord, value, out var changed))
                return;

            if (changed != null)
            {
                changed.Changed -= HandleActiveRecordChanged;
                changed.Deleted -= HandleActiveRecordChanged;
                changed.AssociatedChanged -= HandleActiveRecordChanged;

                // BarcodeChanged exists only on media records, so it is removed under the same
                // type test that added it.
                if (changed is IMediaRecord m)
                    m.BarcodeChanged -= HandleActiveRecordChanged;
            }

            if (value != null)
            {
                value.Changed += HandleActiveRecordChanged;
                value.Deleted += HandleActiveRecordChanged;
                value.AssociatedChanged += HandleActiveRecordChanged;

                if (value is IMediaRecord m)
                    m.BarcodeChanged += HandleActiveRecordChanged;
            }

            OnPropertyChanged(nameof(ActiveRecord));
        }
    }

    public PropertiesViewModel(Func<IDateTimePromptDialogViewModel> dateTimePrompt,
                               ITranscriptToolkit transcriptToolkit,
                               IMediaContext mediaContext,
                               IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        _dateTimePrompt = dateTimePrompt;
        TranscriptToolkit = transcriptToolkit;
        MediaContext = mediaContext;

        // View synchronization is switched on for each list before the selection handler is
        // registered, so no list can be filled before it is enabled.
        this.SetViewSynchronizationEnabled(MediaPropertyValues, true);
        this.SetViewSynchronizationEnabled(DatabasePropertyValues, true);
        this.SetViewSynchronizationEnabled(FilePropertyValues, true);

        // Selection changes anywhere in the app arrive through the messenger;
        // HandleRecordSelectionChanged turns each one into a RefreshSelection call.
        OblaRoContext.AppMessenger.Register<RecordSelectionChangedMessage>(this, HandleRecordSelectionChanged);
    }

    public IDateTimePromptDialogViewModel CreateDateTimePrompt()
    {
        return _dateTimePrompt.Invoke();
    }

    // Runs on the thread pool and returns true only when the record is the same instance as
    // ActiveRecord, the case can be held, and the update commits. A record that has since been
    // replaced by a newer selection is not written. An exception from Update or CommitChanges
    // faults the returned task rather than producing false.
    public Task<bool> SaveChanges(IRecord record)
    {
        return Task.Run(async () =>
        {
            if (ReferenceEquals(record, ActiveRecord))
            {
                // If the case cannot be held, nothing is written and the result is false.
                if (!ViewModelContext.Case.TryHold(out var caseContext))
                    return false;

                // Both usings end with the delegate, so the repository is disposed first and the
                // case hold after it.
                using var _ = caseContext;
                using var repo = await caseContext.Repository.OpenReadWrite();

                // Update alone is not persisted; CommitChanges must follow on the same read-write
                // repository.
                await repo.Update(record);
                await repo.CommitChanges();
                return true;
            }

            return false;
        });
    }


    protected override void OnViewAppeared()
    {
        base.OnViewAppeared();
        // The refresh is not awaited; a failure is logged under the background-operation aspect
        // instead of reaching the view.
        RefreshSelection().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    protected override void OnViewDisappeared()
    {
        // Clearing without discarding commits pending view edits before the lists are emptied. The
        // returned task is not awaited, so base.OnViewDisappeared can run before the clearing
        // finishes.
        ClearActiveRecord();
        base.OnViewDisappeared();
    }

    protected override async Task OnCaseClosed(CaseClosedMessage msg)
    {
        await base.OnCaseClosed(msg);

        // The cached user list belongs to the closed case; setting it to null makes the next
        // GetUser reload from whichever case is open next.
        Users = null;
        await ClearActiveRecord();
    }

    // Does nothing while the panel is hidden, so a hidden panel does no repository work. When
    // selected is null it falls back to the first selected item in the media bar's active content.
    // A null there clears the panel through SetActiveRecord.
    private async Task RefreshSelection(ICaseRecord? selected = null,
                                        bool discardChanges = false)
    {
        if (IsShown == false)
            return;

        var record = selected ?? NavigationService.MediaBar.ActiveContent?.SelectedItems?.FirstOrDefault();
        await SetActiveRecord(record, discardChanges);
    }

    // Runs on the thread pool. Pending edits are committed first unless discardChanges is set,
    // which change handlers pass because the record itself changed underneath the view.
    // ActiveRecord is cleared last, so its handlers stay attached until the lists are empty.
    private Task ClearActiveRecord(bool discardChanges = false)
    {
        return TaskHelper.InvokeOnThreadPool(async () =>
        {
            if (discardChanges == false)
                await CommitPendingViewChanges();

            HasMediaProperties = false;
            HasDatabaseProperties = false;

            MediaPropertyValues.Clear();
            DatabasePropertyValues.Clear();
            ClearFileProperties();

            ActiveRecord = null;
        });
    }

    // Clears the lists only when the new record is null or not equivalent to the current one.
    // Reselecting an equivalent record keeps the lists, so SetProperties can patch entries in
    // place instead of rebinding them. A null record, or a case that cannot be held, leaves the
    // panel empty.
    private Task SetActiveRecord(ICaseRecord? record,
                                 bool discardChanges = false)
    {
        return TaskHelper.InvokeOnThreadPool(async () =>
        {
            // The expression is not true both for a null record and for a different one, so either
            // case clears the panel.
            if (record?.IsEquivalent(ActiveRecord) != true)
                await ClearActiveRecord(discardChanges);

            if (record == null ||
                !OblaRoContext.Case.TryHold(out var caseContext))
                return;

            // The case hold and the read repository stay open across all three refreshes and are
            // released when the delegate ends.
            using var __ = caseContext;

            using var repo = await caseContext.Repository.OpenRead();

            // Cases are tested top to bottom and the first match wins, so the guarded Notebook
            // cases must come before the plain one. A record matching no case gets no refresh, and
            // ActiveRecord is left as it is.
            switch (record)
            {
                case IMediaRecord m:
                    await RefreshMediaProperties(m, repo, caseContext.CasePaths);
                    await RefreshDatabaseProperties(m, repo);
                    await RefreshFileProperties(m, repo);
                    ActiveRecord = m;
                    break;

                // A notebook with an attachment shows the media and file details of the attachment
                // but the database details of the notebook, and change events are tracked on the
                // attachment.
                case Notebook notebook when notebook.Attachment != null:
                    await RefreshMediaProperties(notebook.Attachment, repo, caseContext.CasePaths);
                    await RefreshDatabaseProperties(notebook, repo);
                    await RefreshFileProperties(notebook.Attachment, repo);
                    ActiveRecord = notebook.Attachment;
                    break;

                case Notebook notebook when notebook.IsNative:
                    await RefreshMediaProperties(notebook, repo, caseContext.CasePaths);
                    await RefreshDatabaseProperties(notebook, repo);
                    await RefreshFileProperties(notebook, repo);
                    ActiveRecord = notebook;
                    break;

                // A notebook that is neither attached nor native has no file to describe, so the
                // file list is emptied.
                case Notebook notebook:
                    {
                        await RefreshMediaProperties(notebook, repo, caseContext.CasePaths);
                        await RefreshDatabaseProperties(notebook, repo);
                        ClearFileProperties();
                        ActiveRecord = notebook;
                    }
                    break;
            }
        });
    }

    // Dispatches by type, and the first match wins: concrete types come before interfaces, so a
    // Document is handled as a Document even if it also implements a later interface. A null or
    // unmatched record gives an empty list and sets HasMediaProperties to false.
    private async Task RefreshMediaProperties(ICaseRecord? record,
                                              IRepositoryReadContext repo,
                                              ICasePaths casePaths)
    {
        IReadOnlyList<PropertyValue>? values = null;
        switch (record)
        {
            case Document m:
                values = await GetMediaProperties(m, casePaths);
                break;

            case Page m:
                values = await GetMediaProperties(m);
                break;

            case Treatment m:
                values = await GetMediaProperties(m);
                break;

            case IAudiovisualRecord m:
                values = await GetMediaProperties(m, repo, casePaths);
                break;

            case ISegmentRecord m:
                values = GetMediaProperties(m, casePaths);
                break;

            case IClipRecord m:
                values = GetMediaProperties(m);
                break;

            case Link m:
                values = await GetMediaProperties(m);
                break;

            case IScriptRecord m:
                values = await GetMediaProperties(m, repo);
                break;

            case ISceneRecord m:
                values = GetMediaProperties(m);
                break;

            case Notebook m:
                values = await GetMediaProperties(m, casePaths);
                break;
        }

        values ??= [];
        SetProperties(values.ToReadOnly(), MediaPropertyValues);
        HasMediaProperties = values.Count > 0;
    }

    // Numbers the values 0, 1, 2 and so on in list order by mutating them, so three values get 0,
    // 1 and 2; the same array is returned. It is called only on the rebinding path, so a patched
    // list keeps the indices of its original entries.
    private static IReadOnlyArray<PropertyValue> AssignIndices(IReadOnlyArray<PropertyValue> values)
    {
        int index = 0;
        foreach (var value in values)
            value.Index = index++;

        return values;
    }

    private void ClearFileProperties()
    {
        FilePropertyValues.Clear();
        HasFileProperties = false;
    }

    // A null record gives the empty array, which clears the list and sets HasFileProperties to
    // false.
    private async Task RefreshFileProperties(IRecord? record,
                                             IRepositoryReadContext repo)
    {
        var filePropertyValues = ReadOnlyArray<PropertyValue>.Empty;
        if (record != null)
            filePropertyValues = await GetFileProperties(record, repo);

        SetProperties(filePropertyValues, FilePropertyValues);
        HasFileProperties = filePropertyValues.Count > 0;
    }

    // The list always starts with Database ID, so it is never empty and HasDatabaseProperties ends
    // up true on every call.
    private async Task RefreshDatabaseProperties(ICaseRecord record,
                                                 IRepositoryReadContext repo)
    {
        var values = new List<PropertyValue>();
        values.Add(new PropertyValue("Database ID", record.PrimaryKey));

        if (record is IMediaRecord media)
            values.Add(new PropertyValue("Case ID", media.DatabaseId.ToString()));

        if (record is Notebook notebook)
        {
            values.Add(new PropertyValue("Parent ID", notebook.ParentId));
            values.Add(new PropertyValue("Parent Path", notebook.Parent?.DatabaseId.ToString()));
        }

        // User IDs are resolved through the cached list; a null or unknown ID shows as "Unknown".
        var createdBy = await GetUser(record.CreatedBy, repo);
        values.Add(new PropertyValue("Created By", createdBy?.DisplayName ?? "Unknown"));
        values.Add(new PropertyValue("Created On", record.CreatedOn.ToLocalTime()));

        var modifiedBy = await GetUser(record.ModifiedBy, repo);
        var modifiedOn = record.ModifiedOn?.ToLocalTime();

        // For a scene whose attachment is a Designation modified more recently, the attachment's
        // time and user are shown. A scene with no ModifiedOn is compared against
        // DateTime.MinValue, so any attachment time wins. For example, a scene modified at 10:00
        // and a designation modified at 11:00 show 11:00 and the designation's modifier.
        if (record is ISceneRecord scene &&
            scene.Attachment is Designation attachment &&
            attachment.ModifiedOn > (modifiedOn ?? DateTime.MinValue))
        {
            modifiedOn = attachment.ModifiedOn;
            modifiedBy = await GetUser(attachment.ModifiedBy, repo);
        }

        values.Add(new PropertyValue("Modified By", modifiedBy?.DisplayName ?? "Unknown"));
        values.Add(new PropertyValue("Modified On", modifiedOn));

        if (record is IParentRecord parent)
            values.Add(new PropertyValue("Children", parent.ChildCount));

        if (record is IL1Media l1)
            values.Add(new PropertyValue("Registered From", l1.RegisteredFrom));

        // Designations and links are left out of Barcode ID even when they pass the child media
        // test.
        if (record is IChildMediaRecord child &&
            record.IsOfAnyType<Designation, Link>() == false)
        {
            values.Add(new PropertyValue("Barcode ID", child.BarcodeId));

            // Shared annotations are listed after skipping the first and joined with commas, so
            // IDs 4, 7 and 9 give "7, 9".
            if (child is IAnnotationRecord a &&
                a.GetSharedAnnotationCount() > 0)
                values.Add(new PropertyValue(
                    "Split-Screen ID",
                    a.SharedAnnotations
                     .Skip(1)
                     .Select(s => s.DatabaseId.ToString())
                     .Join(", ")));
        }

        SetProperties(
            values.AsReadOnlyArray(),
            DatabasePropertyValues);

        HasDatabaseProperties = values.Count > 0;
    }

    // Fast path: the new values must have the same count as the current ones and, at each
    // position, the same Name and CanEditAsText. Writeable entries must also still point at
    // equivalent records. When all this holds, the existing item instances are kept and only their
    // values change, so bound editors are not recreated. Any mismatch, including a null current
    // item, falls through to SetItems, which replaces every item with freshly indexed values. Two
    // empty lists count as matching and leave the list untouched.
    private static void SetProperties(IReadOnlyArray<PropertyValue> values,
                                      IObservableList<PropertyValue> list)
        {
        {
            var current = list.ReadOnly;
            if (current.Count == values.Count)
            {
                var skipRebinding = true;
                for (int i = 0; i < current.Count; i++)
                {
                    var curVal = current.ElementAt(i);
                    var val = values[i];

                    if (curVal is null ||
                        curVal.Name != val.Name ||
                        curVal.CanEditAsText != val.CanEditAsText)
                    {
                        skipRebinding = false;
                        break;
                    }

                    // The record check runs only when both the old and the new entry are
                    // writeable. An old writeable entry facing a plain new entry with the same
                    // name and flag still counts as a match.
                    if (curVal is WriteablePropertyValue writeablePropertyValue)
                        if (val is WriteablePropertyValue { Record: var valr } &&
                            !writeablePropertyValue.Record.IsEquivalent(valr))
                        {
                            skipRebinding = false;
                            break;
                        }
                }

                //skip setting all items to avoid refreshing all the 
                if (skipRebinding == true)
                {
                    for (int i = 0; i < current.Count; i++)
                    {
                        var curVal = current.ElementAt(i);
                        var val = values[i];
                        // Writeable pairs update through RefreshValue; other entries take the new
                        // Value directly. The new PropertyValue objects are then dropped, and only
                        // the old instances stay in the list.
                        if (curVal is WriteablePropertyValue writeablePropertyValue &&
                            val is WriteablePropertyValue valWriteable)
                            writeablePropertyValue.RefreshValue(valWriteable.Value);
                        else
                            curVal!.Value = val.Value;
                    }

                    return;
                }
            }
        }

        // Reached when the counts differ or any position failed the checks above.
        list.SetItems(AssignIndices(values));
    }

    // The native branch treats the record's Name as a relative path, so a name "exhibits/a.pdf"
    // gives Relative Path "exhibits" and Filename "a.pdf". A non-native notebook shows only its
    // type and an editable name bound to the "Name" data field.
    private Task<IReadOnlyList<PropertyValue>> GetMediaProperties(Notebook record,
                                                                  ICasePaths casePaths)
    {
        var nameDataField = record?.DataFields?.Find("Name");
        var name = record!.Name;
        var path = record.GetAbsoluteNativeFilePath();

        if (record.IsNative)
        {
            return Task.FromResult<IReadOnlyList<PropertyValue>>(
            [

                new PropertyValue(
                    "Type",
                    "Native File"),

                new PropertyValue(
                    "Relative Path",
                    Path.GetDirectoryName(name)),

                new PropertyValue(
                    "Filename",
                    Path.GetFileName(name)),

                new PropertyValue(
                    "Full Path",
                    path),

                new PropertyValue(
                    "Case Folder Path",
                    casePaths.GetAbsoluteFolderPath(CaseFolder.Native))
            ]);
        }

        return Task.FromResult<IReadOnlyList<PropertyValue>>(
        [
            new PropertyValue("Type", "Notebook"),
            new WriteablePropertyValue("Name", nameDataField, record, this)
        ]);
    }

    // Editable entries are bound to data fields looked up by name, and a missing field passes null
    // to the entry's constructor. Admitted documents get a date-time prompt editor for AdmittedOn;
    // others get the fixed text "Not admitted".
    private Task<IReadOnlyList<PropertyValue>> GetMediaProperties(Document record,
                                                                  ICasePaths casePaths)
    {
        var fields = record?.DataFields;
        var idField = fields?.Find("ID");
        var nameField = fields?.Find("Name");
        var path = record!.GetAbsoluteFilePath();
        var values = new List<PropertyValue>
        {
            new("Type", record.MediaType.GetLabel()),
            new IdPropertyValue(idField, record, this),
            new WriteablePropertyValue("Name", nameField, record, this)
        };

        var filenameField = fields?.Find("Filename");
        var relativePathField = fields?.Find("RelativePath");

        values.Add(new WriteablePropertyValue("Relative Path", relativePathField, record, this));
        values.Add(new FileBrowsePropertyValue("Filename", filenameField, record, this));

        values.Add(new PropertyValue("Full Path", path));
        values.Add(new PropertyValue("Case Folder Path", casePaths.GetAbsoluteFolderPath(record.GetCaseFolder())));

        if (record.IsAdmitted)
        {
            var admittedOnField = fields?.Find("AdmittedOn");
            values.Add(new DateTimePromptPropertyValue("Admitted", admittedOnField, record, this));
        }
        else
        {
            values.Add(new PropertyValue("Admitted", "Not admitted"));
        }

        return Task.FromResult<IReadOnlyList<PropertyValue>>(values);
    }

    private Task<IReadOnlyList<PropertyValue>> GetMediaProperties(Page record)
    {
        var fields = record?.DataFields;
        var nameField = fields?.Find("Name");
        var batesField = fields?.Find("BatesNumber");

        var path = record!.GetAbsoluteFilePath();

        var values = new List<PropertyValue>
        {
            new("Type", record.MediaType.GetLabel()),
            new("Barcode", record.Barcode),
            new WriteablePropertyValue("Name", nameField, record, this),
            new WriteablePropertyValue("Bates Number", batesField, record, this)
        };

        // Path and filename become read-only, taken from the parent, only when the file exists and
        // the parent shares it; otherwise both stay editable. The two branches label the path
        // "Relative path" and "Relative Path". Because SetProperties compares names, moving
        // between branches forces a full rebind.
        var isShared = record.Parent?.IsFileShared ?? false;
        if (File.Exists(path) == false || isShared == false)
        {
            var filenameField = fields?.Find("Filename");
            var relativePathField = fields?.Find("RelativePath");

            values.Add(new WriteablePropertyValue("Relative path", relativePathField, record, this));
            values.Add(new FileBrowsePropertyValue("Filename", filenameField, record, this));
        }
        else
        {
            values.Add(new PropertyValue("Relative Path", record.Parent?.RelativePath));
            values.Add(new PropertyValue("Filename", Path.GetFileName(path)));
        }

        values.Add(new PropertyValue("Full Path", path));
        values.Add(new PropertyValue("Order", record.DisplayOrder));

        if (record.IsAdmitted)
        {
            var admittedOnField = fields?.Find("AdmittedOn");
            values.Add(new DateTimePromptPropertyValue("Admitted", admittedOnField, record, this));
        }
        else
        {
            values.Add(new PropertyValue("Admitted", "Not admitted"));
        }

        return Task.FromResult<IReadOnlyList<PropertyValue>>(values);
    }

    // Only Name is editable. File details come from the record and source details from its parent.
    // Source Filename is empty when the parent has no relative path, and AdmittedOn is shown as
    // local-time text.
    private Task<IReadOnlyList<PropertyValue>> GetMediaProperties(Treatment record)
    {
        var fields = record?.DataFields;
        var nameField = fields?.Find("Name");
        var filename = record!.Filename;

        var path = record.GetAbsoluteFilePath();
        var sourcePath = record.Parent?.GetRelativeFilePath();

        var values = new List<PropertyValue>
        {
            new("Type", record.MediaType.GetLabel()),
            new("Barcode", record.Barcode),
            new WriteablePropertyValue("Name", nameField, record, this),
            new("Filename", filename),
            new("Full Path", path),
            new PropertyValue("Order", record.DisplayOrder),

            new PropertyValue(
                "Source Filename",
                sourcePath is { } ? Path.GetFileName(sourcePath) : string.Empty),

            new PropertyValue(
                "Source Full Path",
                record.Parent?.GetAbsoluteFilePath()),

            new PropertyValue("Admitted", record.AdmittedOn?.ToLocalTime().ToString() ?? "Not admitted")
        };

        return Task.FromResult<IReadOnlyList<PropertyValue>>(values);
    }

    // Children are loaded first because the path and duration come from the segments. Full Path is
    // the first segment's file, or null when there are no segments. Total Duration sums all
    // segment durations, so segments of 10 and 20 minutes give 30.
    private async Task<List<PropertyValue>> GetMediaProperties(IAudiovisualRecord? record,
                                                               IRepositoryReadContext repo,
                                                               ICasePaths casePaths)
    {
        var fields = record?.DataFields;
        var idField = fields?.Find("ID");
        var nameField = fields?.Find("Name");
        var relativePathField = fields?.Find("RelativePath");

        await record!.LoadChildren(repo);
        var children = record.Children.ReadOnly.ToReadOnly<ISegmentRecord>();
        var firstChild = children.FirstOrDefault();

        var path = firstChild?.GetAbsoluteFilePath();
        var duration = children.Select(s => s.Duration).Sum();

        var values = new List<PropertyValue>
        {
            new("Type", record.MediaType.GetLabel()),
            new IdPropertyValue(idField, record, this),
            new WriteablePropertyValue("Name", nameField, record, this),
            new("Relative Path", record.RelativePath),
            new("Filename", record.Filename),
            new("Full Path", path),
            new("Case Folder Path", casePaths.GetAbsoluteFolderPath(CaseFolder.Audiovisuals)),
            new("Total Duration", duration)
        };

        // Transcript rows appear only for records that carry a non-null transcript.
        if (record is IHasTranscript ct &&
            ct.Transcript is { } transcript)
        {
            values.Add(new PropertyValue("First Page/Line", transcript.PageLineRange.Begin));
            values.Add(new PropertyValue("Last Page/Line", transcript.PageLineRange.End));
            values.Add(new PropertyValue("Lines Per Page", transcript.LinesPerPage));
            values.Add(new PropertyValue("Transcript Date", transcript.Date?.ToShortDateString() ?? null));
            values.Add(new PropertyValue("Transcript Filename", transcript.Filename));
            values.Add(new PropertyValue("Transcript Path", transcript.GetAbsoluteFilePath()));
        }

        if (record.IsAdmitted)
        {
            var admittedOnField = fields?.Find("AdmittedOn");
            values.Add(new DateTimePromptPropertyValue("Admitted", admittedOnField, record, this));
        }
        else
        {
            values.Add(new PropertyValue("Admitted", "Not admitted"));
        }

        return values;
    }

    // Every segment gets the same editable layout, except that deposition segments leave out
    // Order. Limit rows are appended with omitDuration set to true, so no second Duration row is
    // added.
    private List<PropertyValue> GetMediaProperties(ISegmentRecord? record,
                                                   ICasePaths casePaths)
    {
        var fields = record?.DataFields;
        var nameField = fields?.Find("Name");
        var batesField = fields?.Find("BatesNumber");
        var filenameField = fields?.Find("Filename");
        var relativePathField = fields?.Find("RelativePath");

        var path = record!.GetAbsoluteFilePath();
        var values = new List<PropertyValue>
        {
            new("Type", record.MediaType.GetLabel()),
            new("Barcode", record.Barcode),
            new WriteablePropertyValue("Name", nameField, record, this),
            new WriteablePropertyValue("Bates Number", batesField, record, this),
            new WriteablePropertyValue("Relative path", relativePathField, record, this),
            new FileBrowsePropertyValue("Filename", filenameField, record, this),
            new("Full Path", path),
            new PropertyValue("Case Folder Path", casePaths.GetAbsoluteFolderPath(record.GetCaseFolder()))
        };

        if (record is not DepositionSegment)
            values.Add(new PropertyValue("Order", record.DisplayOrder));

        values.AddRange(GetMediaLimitProperties(record, true));

        if (record.IsAdmitted)
        {
            var admittedOnField = fields?.Find("AdmittedOn");
            values.Add(new DateTimePromptPropertyValue("Admitted", admittedOnField, record, this));
        }
        else
        {
            values.Add(new PropertyValue("Admitted", "Not admitted"));
        }

        return values;
    }

    // Designations leave out Barcode. Source rows appear only when the parent is a segment.
    private List<PropertyValue> GetMediaProperties(IClipRecord? record)
    {
        var fields = record?.DataFields;
        var nameField = fields?.Find("Name");

        var values = new List<PropertyValue>
        {
            new("Type", record.MediaType.GetLabel()),
        };

        if (record is not Designation)
            values.Add(new("Barcode", record.Barcode));

        values.Add(new WriteablePropertyValue("Name", nameField, record, this));
        values.Add(new PropertyValue("Order", record.DisplayOrder));

        if (record.Parent is ISegmentRecord segmentRecord)
        {
            values.Add(new PropertyValue(
                "Source Filename",
                Path.GetFileName(segmentRecord.GetRelativeFilePath())));

            values.Add(new PropertyValue("Source Full Path", segmentRecord.GetAbsoluteFilePath()));
        }

        values.AddRange(GetMediaLimitProperties(record, true));
        values.Add(new PropertyValue("Admitted", record.AdmittedOn?.ToLocalTime().ToString() ?? "Not admitted"));
        return values;
    }

    // Static because no entry is editable. When Attributes is missing, every flag shows as false.
    private static Task<IReadOnlyList<PropertyValue>> GetMediaProperties(Link record)
    {
        var values = new List<PropertyValue>
        {
            new("Type", record.MediaType.GetLabel()),
            new("Start Time", record.StartTime),
            new("Start Tuned", record.Attributes?.IsTuned ?? false),
            new("Page/Line", record.PageLine),
            new("Clear Link", record.Attributes?.Unlink ?? false),
            new("Split-Screen", record.Attributes?.IsSplitScreen ?? false),
            new("Hide Text", record.Attributes?.HideText ?? false),
            new("Hide Video", record.Attributes?.HideVideo ?? false),
            new("Order", record.DisplayOrder)
        };

        // Source rows appear only when there is an attachment, and file rows only when that
        // attachment has a file.
        if (record.Attachment is { } attachment)
        {
            values.Add(new("Source", attachment.DatabaseId.ToString()));
            values.Add(new("Source Type", attachment.GetType().Name));
            values.Add(new("Source Barcode", attachment.Barcode));
            values.Add(new("Source Name", attachment.Name));

            if (attachment is IRecordWithFile attachmentWithFile)
            {
                values.Add(new PropertyValue(
                    "Source Filename",
                    Path.GetFileName(attachmentWithFile.GetRelativeFilePath())));

                values.Add(new PropertyValue("Source Full Path", attachmentWithFile.GetAbsoluteFilePath()));
            }
        }

        return Task.FromResult<IReadOnlyList<PropertyValue>>(values);
    }

    // Loads the children so the scene durations can be summed into Total Duration.
    private async Task<IReadOnlyList<PropertyValue>> GetMediaProperties(IScriptRecord? record,
                                                                        IRepositoryReadContext repo)
    {
        var fields = record?.DataFields;
        var idField = fields?.Find("ID");
        var nameField = fields?.Find("Name");

        await record!.LoadChildren(repo);
        var children = record.Children.ReadOnly.ToReadOnly<ISceneRecord>();
        var firstChild = children.FirstOrDefault();
        var duration = children.Select(s => s.Duration).Sum();

        return
        [
            new PropertyValue("Type", record.MediaType.GetLabel()),
            new IdPropertyValue(idField, record, this),
            new WriteablePropertyValue("Name", nameField, record, this),
            new PropertyValue("Total Duration", duration)
        ];
    }

    // The attachment is read through null-conditional access, so a scene without one shows null
    // source values and "Not admitted". A null attachment also passes the not-Designation test, so
    // Source Barcode is added as null. Limit rows come from the attachment, not from the scene.
    private List<PropertyValue> GetMediaProperties(ISceneRecord? record)
    {
        var fields = record?.DataFields;

        var nameField = fields?.Find("Name");
        var batesNumberField = fields?.Find("BatesNumber");

        var attachment = record.Attachment;
        var duration = record.Duration;

        var values = new List<PropertyValue>
        {
            new PropertyValue("Type", record.MediaType.GetLabel()),
            new PropertyValue("Barcode", record.Barcode),
            new WriteablePropertyValue("Name", nameField, record, this),
            new WriteablePropertyValue("Bates Number", batesNumberField, record, this),
            new PropertyValue("Auto-Advance", record.Attributes?.IsAutoAdvance ?? false),
            new PropertyValue("Wait Seconds", record.WaitSeconds),
            new PropertyValue("Duration", duration),
            new PropertyValue("Source", attachment?.DatabaseId.ToString()),
            new PropertyValue("Source Type", attachment?.GetType().Name)
        };

        if (attachment is not Designation)
        {
            values.Add(new PropertyValue("Source Barcode", attachment?.Barcode));
        }

        values.Add(new PropertyValue("Source Name", attachment?.Name));

        if (attachment is IRecordWithFile attachmentWithFile)
        {
            values.Add(new PropertyValue(
                "Source Filename",
                Path.GetFileName(attachmentWithFile.GetRelativeFilePath())));

            values.Add(new PropertyValue("Source Full Path", attachmentWithFile.GetAbsoluteFilePath()));
        }

        values.Add(new PropertyValue("Source Admitted", attachment?.AdmittedOn?.ToLocalTime().ToString() ?? "Not admitted"));

        if (attachment is IHasLimit a)
            values.AddRange(GetMediaLimitProperties(a, true));

        return values;
    }

    // Returns an empty list when either the record or its limit is null. Start and Stop are always
    // added, and the tuned flags only for clips. Designations and deposition segments add the
    // page/line range and Max Line Time, converted from seconds, so 90 gives 00:01:30. The clip
    // and designation checks are separate, so a record matching both gets both groups.
    private List<PropertyValue> GetMediaLimitProperties(IHasLimit hasLimit,
                                                        bool omitDuration)
    {
        var l = hasLimit?.Limit;
        var values = new List<PropertyValue>();

        if (l is null || hasLimit is null)
            return values;

        if (omitDuration == false)
            values.Add(new PropertyValue("Duration", hasLimit.Duration));

        values.Add(new PropertyValue("Start Time", hasLimit.TimeRange.Begin));
        values.Add(new PropertyValue("Stop Time", hasLimit.TimeRange.End));

        if (hasLimit is IClipRecord)
        {
            values.Add(new PropertyValue("Start Tuned", l.IsStartTuned));
            values.Add(new PropertyValue("Stop Tuned", l.IsStopTuned));
        }

        if (hasLimit is Designation designation)
        {
            // The highlighter is looked up by ID. Its rows appear only when one matches, while the
            // raw ID is shown either way.
            var designationHighlighter = TranscriptToolkit.Highlighters
                                                         .FirstOrDefault(i => i.Id == l.HighlighterId);

            values.Add(new PropertyValue("Start Page/Line", l.PageLineRange.Begin));
            values.Add(new PropertyValue("Stop Page/Line", l.PageLineRange.End));
            values.Add(new PropertyValue("Max Line Time", TimeSpan.FromSeconds(l.MaxLineTime)));
            values.Add(new PropertyValue("Highlighter ID", l.HighlighterId));
            if (designationHighlighter != null)
            {
                values.Add(new PropertyValue("Highlighter Group", designationHighlighter.Group.ToString()));
                values.Add(new PropertyValue("Highlighter Name", designationHighlighter.Description));
                // Formats the colour as hex RGB without alpha, so R 255, G 128, B 0 gives
                // "#FF8000".
                values.Add(new PropertyValue("Highlighter Color", $"#{designationHighlighter.Color.R:X2}{designationHighlighter.Color.G:X2}{designationHighlighter.Color.B:X2}"));
            }
        }
        else if (hasLimit is DepositionSegment)
        {
            values.Add(new PropertyValue("Start Page/Line", l.PageLineRange.Begin));
            values.Add(new PropertyValue("Stop Page/Line", l.PageLineRange.End));
            values.Add(new PropertyValue("Max Line Time", TimeSpan.FromSeconds(l.MaxLineTime)));
        }

        return values;
    }

    // The first match wins. A native notebook uses its native path, and a record with a non-null
    // attachment is described by that attachment, recursively. Documents and audiovisuals use
    // their first child, and clips use their parent segment. Everything else, including childless
    // documents and audiovisuals, gets no file rows.
    private async Task<IReadOnlyArray<PropertyValue>> GetFileProperties(IRecord record,
                                                                        IRepositoryReadContext repo)
    {
        switch (record)
        {
            case Notebook { IsNative: true }:
                return await GetFileProperties(((Notebook)record).GetAbsoluteNativeFilePath());

            case IRecordWithAttachment { Attachment: not null } rwa:
                return await GetFileProperties(rwa.Attachment, repo);

            case Document d when d.ChildCount > 0:
                var page = await d.GetChildAt(0, repo);
                return await GetFileProperties(page);

            case Page p:
                return await GetFileProperties(p);

            case ISegmentRecord s:
                return await GetFileProperties(s);

            case IAudiovisualRecord av when av.ChildCount > 0:
                // If the first child is not a segment, the cast yields null, which the segment
                // overload reports as "File not found".
                var firstSegment = await av.GetChildAt(0, repo) as ISegmentRecord;
                return await GetFileProperties(firstSegment!);

            case IClipRecord c:
                return await GetFileProperties((ISegmentRecord?)c.Parent!);

            default:
                return ReadOnlyArray<PropertyValue>.Empty;
        }
    }

    // A missing file yields a single "File not found" row; otherwise the FileInfo read runs on the
    // thread pool.
    private async Task<IReadOnlyArray<PropertyValue>> GetFileProperties(string path)
    {
        if (OblaRoContext.FileManager.IsFile(path) == false)
        {
            return new PropertyValue[] { new("File Type", "File not found") }.AsReadOnlyArray();
        }

        return await Task.Run(() =>
        {
            var file = new FileInfo(path);
            // The leading dot is stripped, so ".pdf" becomes "PDF File". The size is bytes divided
            // by 1024 with no decimals, so 2048 bytes gives "2 KB".
            var ext = file.Extension.StartsWith(".") ? file.Extension[1..] : file.Extension;

            return new PropertyValue[]
            {
                new("File Type", ext.ToUpper() + " File"),
                new("File Size", $"{ByteSize.FromBytes(file.Length).Kilobytes:N0} KB")
            }.AsReadOnlyArray();
        });
    }

    private async Task<IReadOnlyArray<PropertyValue>> GetFileProperties(Page? page)
    {
        if (page == null || page.TryFindExistingMediaPath(out var path) == false)
        {
            return new PropertyValue[] { new("File Type", "File not found") }.AsReadOnlyArray();
        }

        return await Task.Run(() =>
        {
            // A PDF page that does not own its file reports the whole PDF: its size and page
            // count, read while a reference is held. Other pages report their own file as an
            // image, so ".png" gives "PNG Image".
            if (page.OwnsFile == false &&
                page.IsPdf)
            {
                var document = MediaContext.MediaProvider.GetPdfDocument(path);
                using var _ = document.HoldReference();
                return new PropertyValue[]
                {
                    new("File Type", "PDF Document"),
                    new("File Size", $"{ByteSize.FromBytes(document.FileSize).Kilobytes:N0} KB"),
                    new("Pages", document.GetPageCount())
                }.AsReadOnlyArray();
            }

            var file = new FileInfo(path);
            var ext = file.Extension.StartsWith(".") ? file.Extension[1..] : file.Extension;

            return new PropertyValue[]
            {
                new("File Type", ext.ToUpper() + " Image"),
                new("File Size", $"{ByteSize.FromBytes(file.Length).Kilobytes:N0} KB")
            }.AsReadOnlyArray();
        });
    }

    private async Task<IReadOnlyArray<PropertyValue>> GetFileProperties(ISegmentRecord segment)
    {
        if (segment == null || segment.TryFindExistingMediaPath(out var path) == false)
        {
            return new PropertyValue[] { new("File Type", "File not found") }.AsReadOnlyArray();
        }

        // Probing runs on the thread pool. Any exception is logged as a warning and replaced by
        // "Unknown" rows, so the panel still shows something for unreadable media.
        return await Task.Run(() =>
        {
            var properties = new List<PropertyValue> { new("File Type", "Audiovisual Segment") };
            try
            {
                var info = MediaContext.AudiovisualProbe.GetMediaInfo(path);
                properties.Add(new("File Size", $"{ByteSize.FromBytes(info.Bytes).Kilobytes:N0} KB"));
                properties.Add(new("File Duration", info.Duration));
                properties.Add(new("File Format", info.FormatDescription));

                properties.Add(new("Has Video", info.HasVideo));
                if (info.HasVideo)
                {
                    properties.Add(new("Video Codec", info.VideoStream.CodecDescription));
                    // N0 adds digit grouping, so 1920 by 1080 shows "1,920 × 1,080" under an
                    // English culture.
                    properties.Add(new("Resolution", $"{info.VideoStream.Resolution.Width:N0} × {info.VideoStream.Resolution.Height:N0}"));
                    properties.Add(new("Pixel Format", info.VideoStream.PixelFormat ?? ""));

                    if (info.VideoStream.SampleAspect is { } sar)
                        properties.Add(new("Sample Aspect", $"{sar}"));

                    if (info.VideoStream.DisplayAspect is { } dar)
                        properties.Add(new("Display Aspect", $"{dar}"));
                }

                properties.Add(new("Has Audio", info.HasAudio));
                if (info.HasAudio) properties.Add(new("Audio Codec", info.AudioStream.CodecDescription));
            }
            catch (Exception e)
            {
                Log.Warning("Error loading segment info.", LogAspect.Media_Probe, e.ToString());
                properties.Add(new("File Size", "Unknown"));
                properties.Add(new("File Duration", "Unknown"));
                properties.Add(new("File Format", "Unknown"));

                properties.Add(new("Has Video", "Unknown"));
                properties.Add(new("Has Audio", "Unknown"));
            }

            return properties.AsReadOnlyArray();
        });
    }

    // A null ID returns null without touching the repository. Otherwise every user of the case is
    // loaded on first need and the list is reused. An empty result is loaded again on the next
    // lookup.
    private async Task<OblaRo.Models.User?> GetUser(int? userId,
                                                   IRepositoryReadContext repo)
    {
        if (userId == null)
            return null;

        if (Users is null || Users.Count == 0)
        {
            Users = await repo.Select<OblaRo.Models.User>((IRecordRange?)null);
        }

        return Users.FirstOrDefault(u => u.AutoId == userId);
    }

    private void HandleRecordSelectionChanged(object _,
                                              RecordSelectionChangedMessage msg)
    {
        // Uses the first case record in the message; if there is none, RefreshSelection falls back
        // to the media bar selection.
        RefreshSelection(msg.Records.OfType<ICaseRecord>().FirstOrDefault())
            .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    // Any change, deletion, association change or barcode change on the active record re-reads the
    // current selection with discardChanges set. Stale view edits are therefore dropped rather
    // than committed over the new data.
    private void HandleActiveRecordChanged(object? sender,
                                           EventArgs e)
    {
        RefreshSelection(discardChanges: true)
            .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }
}
