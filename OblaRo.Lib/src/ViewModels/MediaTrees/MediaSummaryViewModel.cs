/*
 * Builds the media summary for the selected case records: a one-line SummaryText plus five
 * observable lists of item rows (missing media, document counts, depositions, designations and
 * links). Setting Records rebinds the records' change events and starts RefreshSummary, which runs
 * RefreshSummaryInternal under a token from the refresh work operation; later record changes take
 * the same path through ClearAndRefreshSummary. RefreshSummaryInternal gets an IMediaSummary,
 * either built in memory for a single record or queried from the case repository. The Get*Items
 * builders turn it into rows, and AddSummaryItems sorts those rows into the lists.
 * SummaryLoadCount brackets each RefreshSummary call, so IsLoadingSummary stays true while any run
 * is in flight.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Humanizer;
using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.MediaTrees;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IMediaSummaryViewModel))]
public class MediaSummaryViewModel : ViewModelBase, IMediaSummaryViewModel
{
    #region Fields

    /// <summary>
    /// Creates each row view model; every builder below calls it once per row, so each row is a
    /// fresh instance.
    /// </summary>
    private readonly Func<IMediaSummaryItemViewModel> _mediaItemFactory;
    /// <summary>
    /// Long-running work operation that issues the cancellation tokens for refreshes; Clear and
    /// OnViewDisappearing cancel through it.
    /// </summary>
    private readonly WorkOperation _refreshOp;
    private IReadOnlyArray<ICaseRecord> _records;
    private string _summaryText;
    private bool _isSummaryContentVisible;
    private bool _hasSummary;
    private bool _hasSummaryContent;
    /// <summary>
    /// Number of RefreshSummary calls currently running; IsLoadingSummary is derived from it.
    /// </summary>
    private int _summaryLoadCount;

    #endregion


    #region Initialization

    public MediaSummaryViewModel(Func<IMediaSummaryItemViewModel> mediaItemFactory,
        ITranscriptToolkit transcriptToolkit, IWorkList workList, IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        //
        // Setup
        //

        _mediaItemFactory = mediaItemFactory;
        _refreshOp = new("Refresh media summary", TaskDispatcher.LongRunning, workList);

        TranscriptToolkit = transcriptToolkit;

        // Each of the five row lists is enabled for view synchronization once, here, for the
        // lifetime of the view model.
        this.SetViewSynchronizationEnabled(DocumentInfo, true);
        this.SetViewSynchronizationEnabled(DepositionInfo, true);
        this.SetViewSynchronizationEnabled(DesignationInfo, true);
        this.SetViewSynchronizationEnabled(MissingMediaInfo, true);
        this.SetViewSynchronizationEnabled(LinkInfo, true);
    }

    #endregion


    #region Commands

    /// <summary>
    /// Collapses the detail rows and leaves SummaryText and the lists as they are.
    /// </summary>
    public void HideSummaryContent()
    {
        this.IsSummaryContentVisible = false;
    }

    /// <summary>
    /// Joins the link rows' display names one per line, so two linked IDs become two lines; the
    /// notification is raised only after the clipboard set has been awaited.
    /// </summary>
    public async Task CopyLinkedDocIdsToClipboard()
    {
        string ids =
            LinkInfo.ReadOnly.SelectToReadOnly(s => s.DisplayName).Join(Str.Nl);

        await this.ViewModelContext.Clipboard.Set(ids);
        this.ViewModelContext.AppMessenger.Notify("Copied document IDs to clipboard.");
    }

    /// <summary>
    /// Same as CopyLinkedDocIdsToClipboard but for the missing-media rows, whose display names are
    /// file names.
    /// </summary>
    public async Task CopyMissingFilenamesToClipboard()
    {
        string names =
            MissingMediaInfo.ReadOnly.SelectToReadOnly(s => s.DisplayName).Join(Str.Nl);

        await this.ViewModelContext.Clipboard.Set(names);
        this.ViewModelContext.AppMessenger.Notify("Copied missing filenames to clipboard.");
    }

    #endregion


    #region Methods

    /// <summary>
    /// Cancels refresh tokens and resets the text and flags, but leaves the five row lists
    /// untouched; callers that need empty lists also call ClearInfos.
    /// </summary>
    public void Clear()
    {
        _refreshOp.CancelAllTokens();

        SummaryText = string.Empty;
        HasSummaryContent = false;
        IsSummaryContentVisible = false;
    }

    /// <summary>
    /// Stops any in-flight refresh once the view leaves, so no work continues for a hidden view.
    /// </summary>
    protected override void OnViewDisappearing()
    {
        _refreshOp.CancelAllTokens();
        base.OnViewDisappearing();
    }

    protected void ClearInfos()
    {
        DocumentInfo.Clear();
        DepositionInfo.Clear();
        DesignationInfo.Clear();
        MissingMediaInfo.Clear();
        LinkInfo.Clear();
    }

    /// <summary>
    /// The counter goes up before anything else and comes down in finally, so IsLoadingSummary
    /// stays accurate even when the run is cancelled or returns early. The text and rows are
    /// cleared up front, so stale results never show while the new ones load.
    /// </summary>
    protected async Task RefreshSummary()
    {
        try
        {
            SummaryLoadCount += 1;
            SummaryText = string.Empty;
            ClearInfos();

            // The token is disposed when this method exits, after the awaited run has finished.
            using var token = _refreshOp.CreateToken(true);

            // A token that is already cancelled when it is created means nothing is run.
            if (token.IsCancellationRequested)
            {
                return;
            }

            // Cancellation raised inside the run, including a busy database mapped to
            // OperationCanceledException, is swallowed by the catch below; other exceptions
            // propagate to the caller's fault handler.
            await token.Run(RefreshSummaryInternal);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            SummaryLoadCount -= 1;
        }
    }

    /// <summary>
    /// Runs under the refresh token. An empty or null selection, or a case that cannot be held,
    /// resets the view and returns. The held case context is disposed in finally whatever the
    /// outcome.
    /// </summary>
    protected async Task RefreshSummaryInternal(IExecutionStatus status)
    {
        // Reads Records once into a local, so a selection change during the run does not alter the
        // records being summarized.
        IReadOnlyArray<ICaseRecord> records = this.Records;

        if (records is null || records.Count == 0)
        {
            Clear();
            return;
        }

        // Checked only after the cheap empty check, so an empty selection still resets the view
        // even when cancelled.
        status.ThrowIfCancellationRequested();

        // TryHold fails when no case is available; the summary is then cleared rather than left
        // stale.
        if (!this.ViewModelContext.Case.TryHold(out var caseContext))
        {
            Clear();
            return;
        }

        try
        {
            ClearInfos();

            status.Message = "Getting media info...";
            IMediaSummary mediaSummary = await FindMediaSummary(records, caseContext, status);

            // The null-conditional comparison yields false when mediaSummary is null, so this
            // needs no separate null test.
            bool hasDuration =
                mediaSummary?.TotalDuration > TimeSpan.Zero;

            // True when any count is positive; a summary whose counts are all zero and which has
            // no duration is treated as empty below.
            bool hasData =
                mediaSummary?.Counts is {} && mediaSummary.Counts.Values.Any(v => v > 0);

            // Nothing to show: hide the rows and blank the text. The lists were already cleared
            // above.
            if (mediaSummary is null || mediaSummary.Counts is null || mediaSummary.Counts.Count == 0 ||
                !hasDuration && !hasData)
            {
                this.IsSummaryContentVisible = false;
                this.HasSummaryContent = false;
                this.SummaryText = string.Empty;
                return;
            }

            bool hasDepositions = mediaSummary.Counts?.ContainsKey(MediaType.Deposition) == true &&
                                  mediaSummary.Counts[MediaType.Deposition] > 0;

            // Scene rows are built when any of the three scene kinds has a positive count; a
            // missing key counts as zero.
            if (mediaSummary.Counts?.ContainsKey(MediaType.DesignationScene) == true &&
                   mediaSummary.Counts?[MediaType.DesignationScene] > 0 || // Scene designations
                mediaSummary.Counts?.ContainsKey(MediaType.MediaScene) == true &&
                    mediaSummary.Counts?[MediaType.MediaScene] > 0 || // Scene clips
                mediaSummary.Counts?.ContainsKey(MediaType.TimelineScene) == true &&
                    mediaSummary.Counts?[MediaType.TimelineScene] > 0) // Scene markers
            {
                IReadOnlyArray<IMediaSummaryItemViewModel> sceneItems =
                    GetSceneItems(mediaSummary, caseContext, status.CancellationToken);

                AddSummaryItems(sceneItems);
            }

            if (hasDepositions)
            {
                IReadOnlyArray<IMediaSummaryItemViewModel> depositionItems =
                    GetDepositionItems(mediaSummary, caseContext, status.CancellationToken);

                AddSummaryItems(depositionItems);
            }

            // Document count rows are added only when earlier branches produced rows or the
            // summary has a duration. For example, a single Page record gives Counts {Page: 1,
            // Treatment: 0} and no duration, so no rows are added, HasSummaryContent becomes
            // false, and the text alone reads "Pages: 1".
            if (this.TotalInfoCount > 0 || hasDuration)
            {
                IReadOnlyArray<IMediaSummaryItemViewModel> documentItems =
                    GetDocumentItems(mediaSummary);

                AddSummaryItems(documentItems);
            }

            // TotalInfoCount now includes every row added in this run, because ClearInfos emptied
            // the lists first.
            bool hasContent = this.TotalInfoCount > 0;

            if (!hasContent)
            {
                this.IsSummaryContentVisible = false;
            }

            // HasSummaryContent must be set before GetSummaryText, because the duration text
            // appends "..." only when there are rows to expand.
            this.HasSummaryContent = hasContent;
            this.SummaryText = GetSummaryText(mediaSummary);
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    /// <summary>
    /// Uses the in-memory summary when exactly one record is selected and its type supports it;
    /// everything else goes through a database query over the records' IDs.
    /// </summary>
    private static async Task<IMediaSummary> FindMediaSummary(
        IReadOnlyList<IRecord> records, ICaseContext caseContext,
        IExecutionStatus status)
    {
        if (records.Count == 1)
        {
            IRecord record = records[0];

            if (TryFindMediaSummary(record, out var designationSummary))
            {
                return designationSummary;
            }

            // We need to load children if we haven't already, as we need a complete summary

            if (record is IL1Media doc && record.IsOfAnyType<Document, Audiovisual>())
            {
                await doc.LoadChildren(caseContext.Repository);

                if (TryFindMediaSummary(record, out designationSummary))
                {
                    return designationSummary;
                }
            }
        }

        // We can't calculate a quick summary here, so do it via the database

        try
        {
            using IRepositoryReadContext repo =
                await caseContext.Repository.OpenRead(status.CancellationToken);

            // Returns the repository's summary for all selected records in one query, honouring
            // the refresh token.
            return await repo.FindMediaSummary(
                records.ToDatabaseIds(), status.CancellationToken);
        }
        catch (DatabaseBusyException)
        {
            // A busy database is reported as cancellation, so RefreshSummary ends quietly instead
            // of logging a fault.
            throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// Builds a summary for one record from data already in memory, and returns false when the
    /// record's type or state is not covered. Case order matters: a scene record is tested by
    /// attachment kind before the plain record types.
    /// </summary>
    private static bool TryFindMediaSummary(IRecord record,
        out IMediaSummary summary)
    {
        summary = null;

        switch (record)
        {
            // A designation scene is summarized here only when the designation has no children. A
            // designation with children fails this case and the next two scene cases, so it falls
            // through to the later cases or to the database query.
            case ISceneRecord { Attachment: Designation d } designationScene when d is not { HasChildren: true }:
                summary = new MediaSummary
                {
                    Counts = new Dictionary<MediaType, int>
                    {
                        [d.MediaType] = 1
                    },
                    Designations = ReadOnlyArray.AsReadOnlyArrayOf<IDesignationSummary>(new DesignationSummary
                    {
                        DesignationCount = 1,
                        Duration = designationScene.Duration,
                        HighlighterId = d.Limit?.HighlighterId ?? 0
                    }),
                    TotalDuration = designationScene.Duration
                };

                return true;
            // A scene on an audiovisual segment carries one segment entry, so missing-file checks
            // can run on it.
            case ISceneRecord { Attachment: AudiovisualSegment avs } scene:
                summary = new MediaSummary
                {
                    Counts = new Dictionary<MediaType, int>
                    {
                        [avs.MediaType] = 1
                    },
                    Segments = ReadOnlyArray.AsReadOnlyArrayOf<ISegmentSummary>(new SegmentSummary
                    {
                        Key = new MediaDatabaseKey(avs),
                        Duration = scene.Duration,
                        RelativePath = avs.GetRelativeFilePath()
                    }),
                    TotalDuration = scene.Duration
                };

                return true;
            // Any other non-designation attachment gives only a count of 1 and the scene duration,
            // with no segment or designation lists.
            case ISceneRecord sceneRecord when sceneRecord.Attachment is not Designation:
                summary = new MediaSummary
                {
                    Counts = new Dictionary<MediaType, int>
                    {
                        [sceneRecord.Attachment.MediaType] = 1
                    },
                    TotalDuration = sceneRecord.Duration
                };

                return true;

            // Requires loaded children so the counts are complete. For example, two segments with
            // 3 and 1 clips lasting 10 and 5 minutes give Segment 2, Clip 4 and a total of 15
            // minutes; DefaultIfEmpty makes a childless record sum to zero.
            case Audiovisual { HasLoadedChildren: true } avRecord:
                summary = new MediaSummary
                {
                    Counts = new Dictionary<MediaType, int>
                    {
                        [MediaType.Audiovisual] = 1,
                        [MediaType.AudiovisualSegment] = avRecord.ChildCount,
                        [MediaType.Clip] = avRecord.Children.Select(p => p.ChildCount)
                            .DefaultIfEmpty().Sum()
                    },
                    Segments = avRecord.Children.Select(avs => new SegmentSummary
                    {
                        Key = new MediaDatabaseKey(avs),
                        Duration = avs.Duration,
                        RelativePath = avs.GetRelativeFilePath()
                    }).ToReadOnly<ISegmentSummary>(),
                    TotalDuration = avRecord.Children.Select(avs => avs.Duration)
                        .DefaultIfEmpty().Sum()
                };

                return true;

            case AudiovisualSegment avs:
                summary = new MediaSummary
                {
                    Counts = new Dictionary<MediaType, int>
                    {
                        [avs.MediaType] = 1
                    },
                    Segments = ReadOnlyArray.AsReadOnlyArrayOf<ISegmentSummary>(new SegmentSummary
                    {
                        Key = new MediaDatabaseKey(avs),
                        Duration = avs.Duration,
                        RelativePath = avs.GetRelativeFilePath()
                    }),
                    TotalDuration = avs.Duration
                };

                return true;

            case Clip clip:
                summary = new MediaSummary
                {
                    Counts = new Dictionary<MediaType, int>
                    {
                        [clip.MediaType] = 1
                    },
                    TotalDuration = clip.Duration
                };

                return true;

            // Loaded children give the page count, and the treatment count is the sum of each
            // page's child count. No duration is set.
            case Document { HasLoadedChildren: true } docRecord:
                summary = new MediaSummary
                {
                    Counts = new Dictionary<MediaType, int>
                    {
                        [MediaType.Document] = 1,
                        [MediaType.Page] = docRecord.ChildCount,
                        [MediaType.Treatment] = docRecord.Children.Select(p => p.ChildCount)
                            .DefaultIfEmpty().Sum()
                    }
                };

                return true;

            case Page pageRecord:
                summary = new MediaSummary
                {
                    Counts = new Dictionary<MediaType, int>
                    {
                        [MediaType.Page] = 1,
                        [MediaType.Treatment] = pageRecord.ChildCount
                    }
                };

                return true;

            // A treatment with shared clips counts a single clip, while the duration sums every
            // shared Clip annotation.
            case Treatment treatRecord when treatRecord.HasSharedClips():
                summary = new MediaSummary
                {
                    Counts = new Dictionary<MediaType, int>
                    {
                        [MediaType.Treatment] = 1,
                        [MediaType.Clip] = 1
                    },
                    TotalDuration = treatRecord.SharedAnnotations.OfType<Clip>()
                        .Select(c => c.Duration).DefaultIfEmpty().Sum()
                };

                return true;

            case Treatment:
                summary = new MediaSummary
                {
                    Counts = new Dictionary<MediaType, int>
                    {
                        [MediaType.Treatment] = 1
                    }
                };

                return true;

            // Unhandled types make FindMediaSummary query the database.
            default:
                return false;
        }
    }

    /// <summary>
    /// Every record change handler funnels here; the refresh goes through the notifier's throttled
    /// invoke with 500 rather than being called directly, and faults are logged.
    /// </summary>
    private void ClearAndRefreshSummary()
    {
        this.Notifier.InvokeThrottled(RefreshSummary, 500, true)
            .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    /// <summary>
    /// Picks one line of text in priority order: a single deposition's transcript line range, then
    /// total duration, then non-zero document, page and annotation counts joined by spaces. No
    /// counts gives an empty string.
    /// </summary>
    protected string GetSummaryText(IMediaSummary summary)
    {
        bool hasSingleDeposition = summary.Counts?.ContainsKey(MediaType.Deposition) == true &&
                                   summary.Counts[MediaType.Deposition] > 0 &&
                                   summary.Counts[MediaType.Deposition] == 1;

        bool hasDuration = summary.TotalDuration > TimeSpan.Zero;

        if (hasSingleDeposition)
        {
            // Uses the first Deposition among the selected records; without a transcript, it falls
            // through to the duration or counts text.
            Transcript transcript =
                this.Records.OfType<Deposition>().FirstOrDefault()?.Transcript;

            if (transcript is not null)
            {
                return $"Lines {transcript.PageLineRange} ({transcript.LinesPerPage} lines per page)";
            }
        }

        if (hasDuration)
        {
            // The trailing "..." relies on HasSummaryContent having been set for this run already.
            string duration = "Duration: " + summary.TotalDuration.ToDurationString();
            if (HasSummaryContent)
                duration += "...";

            return duration;
        }

        int docCount = summary.Counts?.ContainsKey(MediaType.Document) == true
            ? summary.Counts[MediaType.Document]
            : 0;

        int pageCount = summary.Counts?.ContainsKey(MediaType.Page) == true
            ? summary.Counts[MediaType.Page]
            : 0;

        int annoCount = summary.Counts?.ContainsKey(MediaType.Treatment) == true
            ? summary.Counts[MediaType.Treatment]
            : 0;

        var info = new List<string>();

        // Counts are formatted with N0, so 1200 pages reads "Pages: 1,200" under a culture that
        // uses comma group separators.
        if (docCount > 0)
        {
            info.Add($"Docs: {docCount:N0}");
        }

        if (pageCount > 0)
        {
            info.Add($"Pages: {pageCount:N0}");
        }

        if (annoCount > 0)
        {
            info.Add($"Annotations: {annoCount:N0}");
        }

        return info.Join(" ");
    }

    /// <summary>
    /// Sorts rows into the five lists by category; Duration rows go to the designation or
    /// deposition list according to their media type. A category not matched by any case is
    /// dropped. Each list gets one AddRange, not one add per row.
    /// </summary>
    protected void AddSummaryItems(IReadOnlyArray<IMediaSummaryItemViewModel> items)
    {
        if (items.Count == 0)
        {
            return;
        }

        var missingMedia = new List<IMediaSummaryItemViewModel>();
        var documentInfo = new List<IMediaSummaryItemViewModel>();
        var depositionInfo = new List<IMediaSummaryItemViewModel>();
        var designationInfo = new List<IMediaSummaryItemViewModel>();
        var linkInfo = new List<IMediaSummaryItemViewModel>();
        
        foreach (IMediaSummaryItemViewModel item in items)
        {
            switch (item.Category)
            {
                case MediaSummaryCategory.MissingMedia:
                    missingMedia.Add(item);
                    break;
                case MediaSummaryCategory.DocumentCountById:
                    documentInfo.Add(item);
                    break;
                case MediaSummaryCategory.Duration
                    when item.MediaType == MediaType.Designation:
                case MediaSummaryCategory.DesignationCountByHighlighter:
                    designationInfo.Add(item);
                    break;
                case MediaSummaryCategory.Duration
                    when item.MediaType == MediaType.Deposition:
                case MediaSummaryCategory.Deposition:
                case MediaSummaryCategory.DepositionSegment:
                    depositionInfo.Add(item);
                    break;
                case MediaSummaryCategory.Link:
                    linkInfo.Add(item);
                    break;
            }
        }

        MissingMediaInfo.AddRange(missingMedia.AsReadOnlyArray());
        DocumentInfo.AddRange(documentInfo.AsReadOnlyArray());
        DepositionInfo.AddRange(depositionInfo.AsReadOnlyArray());
        DesignationInfo.AddRange(designationInfo.AsReadOnlyArray());
        LinkInfo.AddRange(linkInfo.AsReadOnlyArray());
    }

    /// <summary>
    /// Makes up to three DocumentCountById rows, skipping zero counts. Humanizer's ToQuantity
    /// pluralizes the label, so a count of 1 gives "1 document" and a count of 3 gives "3
    /// documents".
    /// </summary>
    protected IReadOnlyArray<IMediaSummaryItemViewModel> GetDocumentItems(IMediaSummary summary)
    {
        int docCount = summary.Counts?.ContainsKey(MediaType.Document) == true
            ? summary.Counts[MediaType.Document]
            : 0;

        int pageCount = summary.Counts?.ContainsKey(MediaType.Page) == true
            ? summary.Counts[MediaType.Page]
            : 0;

        int annoCount = summary.Counts?.ContainsKey(MediaType.Treatment) == true
            ? summary.Counts[MediaType.Treatment]
            : 0;

        List<IMediaSummaryItemViewModel> infos = new();

        if (docCount > 0)
        {
            IMediaSummaryItemViewModel infoCount = _mediaItemFactory();
            infoCount.Category = MediaSummaryCategory.DocumentCountById;
            infoCount.DisplayName = "document".ToQuantity(docCount, "N0");
            infoCount.MediaType = MediaType.Document;
            infos.Add(infoCount);
        }

        if (pageCount > 0)
        {
            IMediaSummaryItemViewModel infoCount = _mediaItemFactory();
            infoCount.Category = MediaSummaryCategory.DocumentCountById;
            infoCount.DisplayName = "page".ToQuantity(pageCount, "N0");
            infoCount.MediaType = MediaType.Page;
            infos.Add(infoCount);
        }

        if (annoCount > 0)
        {
            IMediaSummaryItemViewModel infoCount = _mediaItemFactory();
            infoCount.Category = MediaSummaryCategory.DocumentCountById;
            infoCount.DisplayName = "annotation".ToQuantity(annoCount, "N0");
            infoCount.MediaType = MediaType.Treatment;
            infos.Add(infoCount);
        }

        return infos.AsReadOnlyArray();
    }

    /// <summary>
    /// Lists the files of transcript-synched segments that cannot be found under the case folders.
    /// The names are sorted case-insensitively and deduplicated before rows are made.
    /// </summary>
    protected IReadOnlyArray<IMediaSummaryItemViewModel> GetMissingMediaItems(
        IMediaSummary summary, ICaseContext caseContext)
    {
        IReadOnlyArray<ISegmentSummary> segments = summary.Segments;
        if (segments is null)
            return ReadOnlyArray<IMediaSummaryItemViewModel>.Empty;

        var missingPaths = new Dictionary<MediaType, List<string>>();

        foreach (var segment in segments)
        {
            // Segments whose transcript is not synched are skipped and never reported as missing.
            if (!MediaRecord.IsTranscriptSynched(segment.RelativePath))
            {
                continue;
            }

            // The case folder comes from the segment's record type; record types with no known
            // folder cannot be resolved and are skipped.
            MediaType existingType =
                MediaRecord.GetMediaType(segment.Key.DatabaseId.RecordType);

            CaseFolder folder = existingType.ToCaseFolder();

            if (folder == CaseFolder.Unknown)
            {
                continue;
            }

            string path =
                Path.Combine(caseContext.CasePaths.GetAbsoluteFolderPath(folder), segment.RelativePath);

            // Only deposition segments may be found under the configured audiovisual extensions;
            // other types are looked up by their exact path.
            IReadOnlyArray<string> exts = existingType == MediaType.DepositionSegment
                ? this.ViewModelContext.AppSettings.MediaRegistration.AudiovisualFileExtensions
                : ReadOnlyArray<string>.Empty;

            bool isFileFound = PathHelper.TryFindExistingPath(path, out var newPath, exts);

            if (isFileFound)
            {
                continue;
            }

            // Every missing name is collected under the DepositionSegment key, so each resulting
            // row gets that media type.
            if (!missingPaths.TryGetValue(MediaType.DepositionSegment, out var names))
            {
                names = new List<string>();
                missingPaths.Add(MediaType.DepositionSegment, names);
            }

            names.Add(Path.GetFileName(isFileFound ? newPath : path));
        }

        var items = new List<IMediaSummaryItemViewModel>();

        foreach (var missing in missingPaths)
        {
            missing.Value.Sort(StringComparer.OrdinalIgnoreCase);
            missing.Value.Dedupe();
            
            foreach (string path in missing.Value)
            {
                IMediaSummaryItemViewModel missingInfo = _mediaItemFactory();
                missingInfo.Category = MediaSummaryCategory.MissingMedia;
                missingInfo.DisplayName = path;
                missingInfo.MediaType = missing.Key;
                items.Add(missingInfo);
            }
        }

        return items.AsReadOnlyArray();
    }

    /// <summary>
    /// Emits, per deposition, a header row followed by its segment rows, and ends with a total row.
    /// Segment, missing-media and deposition rows are added in this order, and AddSummaryItems
    /// keeps that order within each list.
    /// </summary>
    protected IReadOnlyArray<IMediaSummaryItemViewModel> GetDepositionItems(
        IMediaSummary summary, ICaseContext caseContext, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        var items = new List<IMediaSummaryItemViewModel>();

        TimeSpan totalDuration = TimeSpan.Zero;

        if (summary.Segments is { Count: > 0 } segments)
        {
            IReadOnlyArray<IMediaSummaryItemViewModel> missingMedia =
                GetMissingMediaItems(summary, caseContext);

            items.AddRange(missingMedia);

            token.ThrowIfCancellationRequested();

            IMediaSummaryItemViewModel depositionItem = null;

            foreach (var segment in segments)
            {
                // A new header starts whenever the media ID changes from the previous segment's,
                // so segments must arrive grouped by deposition. For example, A 10m, A 5m and B
                // 20m give header A 15m, two segment rows, header B 20m, one segment row and a
                // total of 35m.
                if (depositionItem is null ||
                    depositionItem.DisplayName != segment.Key.MediaId.Id)
                {
                    depositionItem = _mediaItemFactory();
                    depositionItem.Category = MediaSummaryCategory.Deposition;
                    depositionItem.MediaType = MediaType.Deposition;
                    depositionItem.DisplayName = segment.Key.MediaId.Id;
                    depositionItem.Duration = TimeSpan.Zero;
                    items.Add(depositionItem);
                }

                // An unsynched segment only flags its deposition header; it gets no row and adds
                // nothing to the durations.
                if (!MediaRecord.IsTranscriptSynched(segment.RelativePath))
                {
                    depositionItem.IsUnsynchedTranscript = true;
                    continue;
                }

                MediaType existingType =
                    MediaRecord.GetMediaType(segment.Key.DatabaseId.RecordType);

                CaseFolder folder = existingType.ToCaseFolder();

                if (folder == CaseFolder.Unknown)
                {
                    continue;
                }

                string path =
                    Path.Combine(caseContext.CasePaths.GetAbsoluteFolderPath(folder), segment.RelativePath);

                IReadOnlyArray<string> exts = existingType == MediaType.DepositionSegment
                    ? this.ViewModelContext.AppSettings.MediaRegistration.AudiovisualFileExtensions
                    : ReadOnlyArray<string>.Empty;

                // newPath is meaningful only when the file is found. The display name then shows
                // the file actually found, and OriginalName keeps the expected name.
                bool isFileFound = PathHelper.TryFindExistingPath(path, out var newPath, exts);

                IMediaSummaryItemViewModel segmentItem = _mediaItemFactory();
                segmentItem.Category = MediaSummaryCategory.DepositionSegment;
                segmentItem.OriginalName = Path.GetFileName(path);
                segmentItem.DisplayName = Path.GetFileName(isFileFound ? newPath : path);
                // Marks a file found at a different path, for example under another audiovisual
                // extension.
                segmentItem.IsFileAutoRemapped = isFileFound && path != newPath;
                segmentItem.MediaType = MediaType.DepositionSegment;
                segmentItem.Duration = segment.Duration;
                segmentItem.IsFileMissing = !isFileFound;
                items.Add(segmentItem);

                depositionItem.Duration += segment.Duration;
                totalDuration += segment.Duration;
            }
        }

        token.ThrowIfCancellationRequested();

        // The total row is always added, even with no segments, in which case it shows zero.
        IMediaSummaryItemViewModel totalRow = _mediaItemFactory();
        totalRow.DisplayName = "Total time";
        totalRow.Duration = totalDuration;
        totalRow.IsTotal = true;
        totalRow.Category = MediaSummaryCategory.Duration;
        totalRow.MediaType = MediaType.Deposition;

        items.Add(totalRow);

        return items.AsReadOnlyArray();
    }

    /// <summary>
    /// Builds the missing-media rows, then one row per designation highlighter, then the linked
    /// document IDs, then a run-time total when any designation row exists. Cancellation is checked
    /// between stages.
    /// </summary>
    protected IReadOnlyArray<IMediaSummaryItemViewModel> GetSceneItems(
        IMediaSummary summary, ICaseContext caseContext, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        var items = new List<IMediaSummaryItemViewModel>();

        if (summary.Segments is { Count: > 0 })
        {
            IReadOnlyArray<IMediaSummaryItemViewModel> missingMedia =
                GetMissingMediaItems(summary, caseContext);

            items.AddRange(missingMedia);
        }

        TimeSpan totalDuration = TimeSpan.Zero;

        token.ThrowIfCancellationRequested();

        if (summary.Designations is {} designations)
        {
            IReadOnlyArray<Highlighter> highlighters = TranscriptToolkit.Highlighters;

            foreach (IDesignationSummary designationSummary in designations)
            {
                Highlighter hl = highlighters.FirstOrDefault(h =>
                    h.Id == designationSummary.HighlighterId);

                // A designation whose highlighter is not in the toolkit gets no row, and its
                // duration is left out of the total.
                if (hl is null)
                {
                    continue;
                }

                IMediaSummaryItemViewModel designationItem = _mediaItemFactory();
                designationItem.Category = MediaSummaryCategory.DesignationCountByHighlighter;
                designationItem.DisplayName =
                    $"{hl.Description} ({designationSummary.DesignationCount:N0})";
                designationItem.Duration = designationSummary.Duration;
                designationItem.HighlighterColor = hl.Color;
                designationItem.MediaType = MediaType.Designation;

                totalDuration += designationSummary.Duration;
                items.Add(designationItem);
            }

            token.ThrowIfCancellationRequested();
        }

        token.ThrowIfCancellationRequested();

        if (summary.LinkedMedia is { Count: > 0 })
        {
            // Keeps only links whose root record is a Document, then orders them and removes
            // duplicates, so each document ID appears once.
            IReadOnlyArray<MediaId> linkIds = summary.LinkedMedia
                .Where(k => k.DatabaseId.FindRoot().IsMedia(MediaType.Document))
                .OrderBy(k => k.MediaId)
                .Select(k => k.MediaId)
                .Distinct()
                .ToReadOnly();

            foreach (MediaId linkId in linkIds)
            {
                IMediaSummaryItemViewModel item = _mediaItemFactory();
                item.Category = MediaSummaryCategory.Link;
                item.DisplayName = linkId.ToString();
                item.MediaType = MediaType.Document;

                items.Add(item);
            }
        }

        token.ThrowIfCancellationRequested();

        // Without designation rows no total is shown, even when link or missing-media rows exist.
        if (items.Any(i => i.Category == MediaSummaryCategory.DesignationCountByHighlighter))
        {
            IMediaSummaryItemViewModel totalRow = _mediaItemFactory();
            totalRow.DisplayName = "Total run time";
            totalRow.Duration = totalDuration;
            totalRow.IsTotal = true;
            totalRow.Category = MediaSummaryCategory.Duration;
            totalRow.MediaType = MediaType.Designation;

            items.Add(totalRow);
        }

        return items.AsReadOnlyArray();
    }

    #endregion


    #region Event Handlers

    /// <summary>
    /// Subscribes all four change paths to handlers that refresh the summary. Every record bound
    /// here must be unbound with UnbindRecord before it is replaced, or its events keep triggering
    /// refreshes.
    /// </summary>
    private void BindRecords(IReadOnlyArray<IRecord> records)
    {
        foreach (IRecord record in records)
        {
            record.ChangedAsync += RecordChanged;

            if (record is ICaseRecord cr)
            {
                cr.AssociatedChangedAsync += RecordAssociatedChanged;
                cr.AssociatedDescendantsChanged += RecordAssociatedDescendantsChanged;
            }

            if (record is IParentRecord changedParent)
            {
                changedParent.DescendantsChanged += RecordDescendantsChanged;
            }
        }
    }

    /// <summary>
    /// Mirrors BindRecords handler for handler, so the old selection stops triggering refreshes.
    /// </summary>
    private void UnbindRecord(IReadOnlyArray<IRecord> records)
    {
        foreach (IRecord record in records)
        {
            record.ChangedAsync -= RecordChanged;

            if (record is ICaseRecord cr)
            {
                cr.AssociatedChangedAsync -= RecordAssociatedChanged;
                cr.AssociatedDescendantsChanged -= RecordAssociatedDescendantsChanged;
            }

            if (record is IParentRecord changedParent)
            {
                changedParent.DescendantsChanged -= RecordDescendantsChanged;
            }
        }
    }

    private void RecordAssociatedDescendantsChanged(object sender, EventArgs e)
    {
        ClearAndRefreshSummary();
    }

    /// <summary>
    /// The async events expect a Task, so the synchronous refresh request is wrapped in one.
    /// </summary>
    private Task RecordAssociatedChanged(object sender, EventArgs e)
    {
        return TaskHelper.InvokeAndReturnAsTask(ClearAndRefreshSummary);
    }

    private void RecordDescendantsChanged(object sender, EventArgs e)
    {
        ClearAndRefreshSummary();
    }

    private Task RecordChanged(object sender, EventArgs e)
    {
        return TaskHelper.InvokeAndReturnAsTask(ClearAndRefreshSummary);
    }

    #endregion


    #region Properties

    public ObservableList<IMediaSummaryItemViewModel> MissingMediaInfo { get; } = new();

    public ObservableList<IMediaSummaryItemViewModel> DocumentInfo { get; } = new();

    public ObservableList<IMediaSummaryItemViewModel> DepositionInfo { get; } = new();

    public ObservableList<IMediaSummaryItemViewModel> DesignationInfo { get; } = new();

    public ObservableList<IMediaSummaryItemViewModel> LinkInfo { get; } = new();

    public ITranscriptToolkit TranscriptToolkit { get; }

    /// <summary>
    /// Sum of all five row lists; RefreshSummaryInternal uses it both to decide on document rows
    /// and to decide whether there is content to show.
    /// </summary>
    public int TotalInfoCount =>
        MissingMediaInfo.Count + LinkInfo.Count + DocumentInfo.Count + DesignationInfo.Count +
        DepositionInfo.Count;

    public IReadOnlyArray<ICaseRecord> Records
    {
        get => _records;
        set
        {
            // A non-null value with the same sequence as the current records is ignored, so
            // reselecting the same records neither rebinds nor refreshes.
            if (value is not null &&
                value.IsSequenceEquivalent(_records))
            {
                return;
            }

            // SetProperty returns the previous array, whose event subscriptions are removed before
            // the new records are bound.
            if (!Notifier.SetProperty(ref _records, value, out var old))
            {
                return;
            }

            if (old is not null)
            {
                UnbindRecord(old);
            }

            if (value is not null)
            {
                BindRecords(value);
            }

            // The refresh is started without being awaited; its faults are logged through
            // HandleFaulted.
            RefreshSummary().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            OnPropertyChanged();
        }
    }

    public bool IsSummaryContentVisible
    {
        get => _isSummaryContentVisible;
        set
        {
            if (!Notifier.SetProperty(ref _isSummaryContentVisible, value))
            {
                return;
            }

            if (value)
            {
                // When the rows are shown, after a 250 ms delay the first selected item in the
                // media bar tree is brought into view on a background task; this is skipped when
                // no bar or content is active.
                Task.Run(async () =>
                {
                    await Task.Delay(250);
                    NavigationService.MediaBar?.ActiveContent?.TreeRoot.Children
                        .SelectedDescendants.FirstOrDefault()?.BringIntoView();
                }).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            }

            OnPropertyChanged();
        }
    }

    public bool HasSummaryContent
    {
        get => _hasSummaryContent;
        set
        {
            if (!Notifier.SetProperty(ref _hasSummaryContent, value))
            {
                return;
            }

            OnPropertyChanged();
        }
    }

    public bool HasSummary
    {
        get => _hasSummary;
        set
        {
            if (!Notifier.SetProperty(ref _hasSummary, value))
            {
                return;
            }

            // Turning HasSummary off also nulls the text, so when HasSummary was true, setting
            // SummaryText to "" ends with it null.
            if (value is false)
            {
                this.SummaryText = null;
            }

            OnPropertyChanged();
            OnPropertyChanged(nameof(HasSummary));
        }
    }

    public string SummaryText
    {
        get => _summaryText;
        set
        {
            if (!Notifier.SetProperty(ref _summaryText, value))
            {
                return;
            }

            // HasSummary follows the text, so a whitespace-only text counts as no summary.
            this.HasSummary = !string.IsNullOrWhiteSpace(value);
            OnPropertyChanged();
        }
    }

    public int SummaryLoadCount
    {
        get => _summaryLoadCount;
        set
        {
            if (!Notifier.SetProperty(ref _summaryLoadCount, value))
            {
                return;
            }

            // IsLoadingSummary is computed from this count, so its change is raised here too.
            OnPropertyChanged(nameof(IsLoadingSummary));
            OnPropertyChanged();
        }
    }

    public bool IsLoadingSummary => this.SummaryLoadCount > 0;

    #endregion
}
