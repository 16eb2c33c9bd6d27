/*
 * Builds the dialog model for exporting media files from the view model's Records, on top of the
 * shared export base. When the view appears it presets the document and audiovisual switches from
 * what the records contain and restores the saved filename format. On confirmation it writes those
 * choices into Settings before the base export runs. GetRecordsToExport opens a read repository
 * and collects exportable records and descendants, recursing through GetDescendantRecordsToExport.
 * It then rewrites the list into pages, clips or parent records and removes equivalent duplicates.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.ViewModels;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, 
                     typeof(IMediaFileExportViewModel))]
public class MediaFileExportViewModel : ExportViewModelBase, 
                                        IMediaFileExportViewModel
{
    private readonly ExportSettings _defaultSettings;
    private bool _includeDocumentsInMediaExport;
    private bool _includeAudiovisualsInMediaExport;
    private Option<FilenameFormat> _selectedMediaSourceFilenameFormat;

    public MediaFileExportViewModel(ICaseContext caseContext,
                                    IViewModelContext viewModelContext) :
        base(caseContext, viewModelContext)
    {
        _defaultSettings = new ExportSettings();
        _defaultSettings.SetDefaults();
        DisplayName = "Export Media Files";
        YesOkCaption = "Begin Export";

        MediaSourceFilenameFormats.SetItems(ReadOnlyArray.AsReadOnlyArray(new[]
        {
            Option.Create("Original", FilenameFormat.Original, false),
            Option.Create("Media ID", FilenameFormat.Id, false),
            Option.Create("Media ID and Name", FilenameFormat.IdName, false),
            Option.Create("Name", FilenameFormat.Name, false)
        }), CancellationToken.None);
    }

    public ObservableList<Option<FilenameFormat>> MediaSourceFilenameFormats { get; } = 
        new ObservableList<Option<FilenameFormat>>();

    protected override async Task OnYesResult()
    {
        // With nothing selected the format falls back to Original, the same default
        // OnViewAppearing prefers when the saved format is not offered.
        var fmt = SelectedMediaSourceFilenameFormat?.Value ?? FilenameFormat.Original;
        Settings.MediaSourceFilenameFormat = fmt;
        Settings.ConfirmBeforeOverwrite = ConfirmBeforeOverwrite;
        Settings.IncludeDocumentsInMediaExport = IncludeDocumentsInMediaExport;
        Settings.IncludeAudiovisualsInMediaExport = IncludeAudiovisualsInMediaExport;
        
        // Settings are already written when both media kinds are off, but returning before the
        // base call means no export starts.
        if (!IncludeDocumentsInMediaExport && !IncludeAudiovisualsInMediaExport)
            return;
        
        await base.OnYesResult();
    }

    protected override void OnViewAppearing()
    {
        base.OnViewAppearing();
        // Each switch starts on only when the records hold that kind of media or any notebook,
        // since HasDocuments and HasAudiovisuals both count notebooks.
        IncludeDocumentsInMediaExport = HasDocuments;
        IncludeAudiovisualsInMediaExport = HasAudiovisuals;

        var fmt = Settings.MediaSourceFilenameFormat;
        // Prefers the saved format, then Original, then the first option; the result is null only
        // when the list is empty.
        var selected = MediaSourceFilenameFormats.FirstOrDefault(f => f.Value == fmt)
                       ?? MediaSourceFilenameFormats.FirstOrDefault(f => f.Value == FilenameFormat.Original)
                       ?? MediaSourceFilenameFormats.FirstOrDefault();
        
        SelectedMediaSourceFilenameFormat = selected;
        UpdateOptions(true);
    }

    public async Task<IReadOnlyArray<IMediaRecord>> GetRecordsToExport()
    {
        // The using declaration keeps the repository open until the awaited collection, including
        // every child load, has finished.
        using var repo = await CaseContext.Repository.OpenRead();
        return await GetRecordsToExport(Records, repo);
    }

    protected async Task<IReadOnlyArray<IMediaRecord>> GetRecordsToExport(
        IReadOnlyArray<ICaseRecord> records, IRepositoryReadContext repo)
    {
        // Each record contributes itself when CanExportRecord accepts it, then its exportable
        // descendants, so a parent precedes its children before the rewrite pass.
        var toExport = new List<IMediaRecord>();
        foreach (var c in records)
        {
            if (CanExportRecord(c, out var m))
            {
                toExport.Add(m);
            }

            if (CanExportDescendantRecords(c, out var descendants))
            {
                var children = await GetDescendantRecordsToExport(descendants, repo);
                toExport.AddRange(children);
            }
        }
        
        // The list changes while it is walked, so Count is re-read each time. For example,
        // [unshared document D, X] becomes [X, P1, P2] once D's pages replace it; stepping i back
        // makes X, now in D's slot, the next item, and the appended pages are reached later.
        for (var i = 0; i < toExport.Count; i++)
        {
            var record = toExport[i];
            switch (record)
            {
                case Document {IsFileShared: false} document:
                    var pages = await document.GetChildren(repo);
                    toExport.RemoveAt(i);
                    toExport.AddRange(pages);
                    --i;
                    break;
                // An item replaced in place by its parent is not re-examined, because the index is
                // not stepped back.
                case Page {Parent: {IsFileShared: true} p}:
                    toExport[i] = p;
                    break;
                // Case order matters: a treatment whose grandparent is a shared-file document maps
                // to it before the general case maps to the parent, and a parentless treatment is
                // dropped.
                case Treatment {Parent.Parent: {IsFileShared: true} p1}:
                    toExport[i] = p1;
                    break;
                case Treatment {Parent: { } p2}:
                    toExport[i] = p2;
                    break;
                case Treatment:
                    toExport.RemoveAt(i);
                    --i;
                    break;
                case Audiovisual audiovisual:
                    var clips = await audiovisual.GetChildren(repo);
                    toExport.RemoveAt(i);
                    toExport.AddRange(clips);
                    --i;
                    break;
                case Clip {Parent: { } p4}:
                    toExport[i] = p4;
                    break;
            }
        }
        
        // Several children mapped to one parent leave repeats, which DistinctByEquivalence
        // collapses.
        return ReadOnlyArray.ToReadOnly(toExport.DistinctByEquivalence());
    }

    protected bool CanExportDescendantRecords(ICaseRecord? record, out IParentRecord? parentRecord)
    {
        // Resolves the record's attachment or the record itself; false when there is none, it has
        // no children, or a scene record resolves to an audiovisual.
        parentRecord = (record?.GetAttachmentOrSelf(true) as IParentRecord);
        if (parentRecord is null ||
            parentRecord.ChildCount == 0 ||
            (record is ISceneRecord && parentRecord is IAudiovisualRecord))
            return false;
        
        if (parentRecord is Notebook)
            return true;
        
        if (parentRecord is IParentMediaRecord parentMedia)
        {
            // Walks child media types from the parent's type until None; descendants qualify if
            // any type on that chain is in Settings.ImageMediaTypes. Parents that are neither
            // notebooks nor parent media never qualify.
            var imgType = parentMedia.MediaType.GetChildMediaType();
            while (imgType != MediaType.None)
            {
                if (Settings.ImageMediaTypes.Contains(imgType))
                    return true;
                imgType = imgType.GetChildMediaType();
            }
        }
        return false;
    }

    protected async Task<IReadOnlyArray<IMediaRecord>> GetDescendantRecordsToExport(
        IParentRecord? parent, IRepositoryReadContext repo)
    {
        if (!CanExportDescendantRecords(parent, out _))
            return ReadOnlyArray<IMediaRecord>.Empty;
        
        // The check above is false for null, so parent is non-null here; children must be loaded
        // before Children is read.
        await parent.LoadChildren(repo);
        IReadOnlyArray<ICaseRecord> children = ReadOnlyArray.ToReadOnly<ICaseRecord>(parent.Children);
        switch (parent)
        {
            case Document or Page or DesignationScript or IScriptRecord:
                break;
            case Notebook:
                // Notebook children are kept only if they carry an attachment or are containers,
                // while children of any unlisted parent type are discarded.
                children = ReadOnlyArray.ToReadOnly(children.Where(c => ((Notebook)c).Attachment is not null || 
                                                                       ((Notebook)c).IsContainer));
                break;
            default:
                children = ReadOnlyArray<IMediaRecord>.Empty;
                break;
        }

        // Recursing through GetRecordsToExport runs the same acceptance and rewrite on this
        // subtree, and the caller's pass then rewrites the results again.
        return children.Count == 0 ? ReadOnlyArray<IMediaRecord>.Empty : await GetRecordsToExport(children, repo); 
    }

    protected bool CanExportRecord(ICaseRecord? record, out IMediaRecord? validRecord)
    {
        // A notebook stands in for its attachment; any other non-media record is rejected.
        validRecord = record as IMediaRecord ?? (record as Notebook)?.Attachment;
        if (validRecord is null)
            return false;
        
        // Acceptance follows the kind FindL1Media returns and its matching switch, so either kind
        // is refused while its switch is off.
        if (validRecord.FindL1Media() is Document && IncludeDocumentsInMediaExport)
            return true;
        if (validRecord.FindL1Media() is Audiovisual && IncludeAudiovisualsInMediaExport)
            return true;

        return false;
    }

    public bool HasDocuments => 
        Records.OfType<IMediaRecord>().Any(r => r.FindL1Media() is Document) || HasNotebooks;
    
    public bool HasAudiovisuals => 
        Records.OfType<IMediaRecord>().Any(r => r.FindL1Media() is Audiovisual) || HasNotebooks;

    public bool HasNotebooks => Records.ContainsAnyOfType<Notebook>();

    public bool IncludeDocumentsInMediaExport
    {
        get => _includeDocumentsInMediaExport;
        set => Notifier.SetProperty(ref _includeDocumentsInMediaExport, value);
    }

    public bool IncludeAudiovisualsInMediaExport
    {
        get => _includeAudiovisualsInMediaExport;
        set => Notifier.SetProperty(ref _includeAudiovisualsInMediaExport, value);
    }

    public Option<FilenameFormat> SelectedMediaSourceFilenameFormat
    {
        get => _selectedMediaSourceFilenameFormat;
        set => Notifier.SetProperty(ref _selectedMediaSourceFilenameFormat, value);
    }
}
