/*
 * Turns file paths and case records into media objects and canvas drawings by calling injected
 * factories, and leaves the platform-specific encoder, player, waveform, text metrics and drawing
 * conversion to subclasses. It keeps three caches: PDF documents keyed by prepared path, shared
 * media objects keyed by record set, and prefetched drawings keyed by record set. The presentation
 * setting MediaPrefetchCacheCount sizes the media and prefetched-drawing caches, and closing a
 * case clears all three. Prefetching reads record sets, keeps the cacheable ones and stores
 * enhanced, loaded drawings. GetMediaDrawings later takes drawings from that cache or builds them
 * through CreateMediaDrawing and CreateMedia. Most entry points first hold the case through
 * TryHold and throw or return empty when no case is open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;
using ITextFormat = OblaRo.Graphics.Text.ITextFormat;
using OblaRo.Settings;

namespace OblaRo.Services
{
    /// <summary>
    /// Provides access to media objects.
    /// </summary>
    public abstract class MediaProvider : ServiceBase, IMediaProvider, ITextMetricsProvider, IDocumentProvider,
                                          IAudiovisualProvider, IDrawingProvider
    {
        #region Fields

        /// <summary>
        /// The three services are resolved only on first use through the MediaContext,
        /// NavigationService and CommandManager properties, so building the provider does not force
        /// them to be created.
        /// </summary>
        private readonly Lazy<IMediaContext> _mediaContext;
        private readonly Lazy<INavigationService> _navigationService;
        private readonly Lazy<ICommandManager> _commandManager;

        /// <summary>
        /// Each Get and Create method below calls one of these factories directly; only PDF
        /// documents and shared media go through a cache first.
        /// </summary>
        private readonly Func<string, ITiffPage> _tiffPageFactory;
        private readonly Func<IPdfDocument, int, IPdfPage> _pdfPageFactory;
        private readonly Func<string, IPdfDocument> _pdfDocumentFactory;
        private readonly Func<string, IWordDocument> _wordDocumentFactory;
        private readonly Func<string, IImageFile> _imageFileFactory;
        private readonly Func<string, IAudiovisualFile> _audioVisualFileFactory;
        private readonly Func<IImageParameters, IImageMedia> _imageFactory;
        private readonly Func<IAudiovisualParameters, IAudiovisualMedia> _audiovisualMediaFactory;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MediaProvider"/> class.
        /// </summary>
        /// <param name="tiffPageFactory">Factory to create TIFF page objects.</param>
        /// <param name="pdfPageFactory">Factory to create PDF page objects.</param>
        /// <param name="pdfDocumentFactory">Factory to create PDF document objects.</param>
        /// <param name="wordDocumentFactory">Factory to create MS Word document objects.</param>
        /// <param name="audioVisualFileFactory">Factory to create audiovisual file objects.</param>
        /// <param name="imageFileFactory">Factory to create image file objects.</param>
        /// <param name="imageFactory">Factory to create image media objects.</param>
        /// <param name="audiovisualMediaFactory">Factory to create audiovisual media objects.</param>
        /// <param name="workList">List for asynchronous tasks.</param>
        /// <param name="navigationService">Lazy-loaded navigation service.</param>
        /// <param name="commandManager">Lazy-loaded command manager.</param>
        /// <param name="mediaContext">Lazy-loaded media context.</param>
        /// <param name="oblaRoContext">Lazy-loaded OblaRo context.</param>
        protected MediaProvider(
            Func<string, ITiffPage> tiffPageFactory,
            Func<IPdfDocument, int, IPdfPage> pdfPageFactory,
            Func<string, IPdfDocument> pdfDocumentFactory,
            Func<string, IWordDocument> wordDocumentFactory,
            Func<string, IAudiovisualFile> audioVisualFileFactory,
            Func<string, IImageFile> imageFileFactory,
            Func<IImageParameters, IImageMedia> imageFactory,
            Func<IAudiovisualParameters, IAudiovisualMedia> audiovisualMediaFactory,
            IWorkList workList,
            Lazy<INavigationService> navigationService,
            Lazy<ICommandManager> commandManager,
            Lazy<IMediaContext> mediaContext,
            Lazy<IOblaRoContext> oblaRoContext)
            : base(oblaRoContext)
        {
            _mediaContext = mediaContext;
            _navigationService = navigationService;
            _commandManager = commandManager;
            // Every PrefetchMediaDrawings call creates its execution token from this operation, so
            // prefetch work is tracked in the supplied work list.
            PrefetchMediaOp = new WorkOperation("Preload media", workList);
            // The media cache is built from the file manager, so it must be created here, after
            // the base constructor has set up OblaRoContext.
            MediaCache = new MediaCache(OblaRoContext.FileManager);
            _tiffPageFactory = tiffPageFactory;
            _pdfPageFactory = pdfPageFactory;
            _pdfDocumentFactory = pdfDocumentFactory;
            _wordDocumentFactory = wordDocumentFactory;
            _imageFileFactory = imageFileFactory;
            _imageFactory = imageFactory;
            _audioVisualFileFactory = audioVisualFileFactory;
            _audiovisualMediaFactory = audiovisualMediaFactory;

            UpdateCacheSize();

            // Lets a change to MediaPrefetchCacheCount resize both caches while the provider is
            // live.
            OblaRoContext.AppSettings.Presentation.PropertyChanged += HandlePresentationSettingPropertyChanged;
            // On case close, all caches are emptied so that no cached item outlives the case it
            // was built from.
            OblaRoContext.AppMessenger.Register<CaseClosedMessage>(this, HandleCaseClosed);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Drawings built ahead of display; PrefetchContent fills this cache and
        /// GetMediaDrawingsInternal takes drawings from it.
        /// </summary>
        private MediaDrawingCache PrefetchCache { get; } = new MediaDrawingCache();
        /// <summary>
        /// Keyed by the prepared file path, so every page request for the same PDF reuses one
        /// document object.
        /// </summary>
        private PdfDocumentCache PdfCache { get; } = new PdfDocumentCache();
        /// <summary>
        /// Holds media objects shared between drawings of Document, Page and Treatment records (see
        /// CanShareMediaSource).
        /// </summary>
        private MediaCache MediaCache { get; }
        protected IMediaContext MediaContext => _mediaContext.Value;
        protected INavigationService NavigationService => _navigationService.Value;
        protected ICommandManager CommandManager => _commandManager.Value;
        protected WorkOperation PrefetchMediaOp { get; }
        /// <summary>
        /// Exposes the cache contents as observable lists so they can be watched without being
        /// changed.
        /// </summary>
        public IReadOnlyObservableList<MediaDrawing> PrefetchCacheItems => PrefetchCache.Items;
        public IReadOnlyObservableList<IMedia> MediaCacheItems => MediaCache.Items;

        #endregion

        #region Abstract Methods

        /// <inheritdoc />
        public abstract IAudiovisualEncoder GetAudiovisualEncoder();

        /// <inheritdoc />
        public abstract IAudiovisualPlayer GetAudiovisualPlayer(IAudiovisualInfo info, IDispatcher dispatcher);

        /// <inheritdoc />
        public abstract IWaveformProvider GetWaveformProvider();

        /// <inheritdoc />
        public abstract TextMetrics GetTextMetrics(string text, ITextFormat format);

        /// <inheritdoc />
        public abstract object GetPlatformDrawing(CanvasDrawing drawing, ICanvasContext canvasContext);

        #endregion

        #region IMediaProvider Methods

        /// <inheritdoc />
        public IWordDocument GetWordDocument(string path)
        {
            // Word documents are not cached; every call creates a new object through the factory.
            return _wordDocumentFactory(path);
        }

        /// <inheritdoc />
        public IPdfDocument GetPdfDocument(string path, bool doNotCache = false)
        {
            // With caching, the path is prepared first so that different spellings of the same
            // file hit one cache entry.
            if (!doNotCache)
            {
                try
                {
                    path = OblaRoContext.FileManager.PreparePath(path, PathPrepareFlags.None);
                    // A null result from the cache becomes an ArgumentException, which is not
                    // caught here; only DeadlockException falls through to an uncached document.
                    return PdfCache.FindOrAdd(path, _pdfDocumentFactory) ??
                           throw new ArgumentException("Failed to return PDF document.");
                }
                catch (DeadlockException)
                {
                }
            }

            // Reached when doNotCache is true (the path is then used unprepared) or after a
            // DeadlockException from the cache (the path is already prepared).
            return _pdfDocumentFactory(path);
        }

        /// <inheritdoc />
        public IPdfPage GetPdfPage(string path, int pageNumber)
        {
            // Goes through GetPdfDocument with caching on, so pages of one file share a single
            // document.
            return _pdfPageFactory(GetPdfDocument(path), pageNumber);
        }

        /// <inheritdoc />
        public IPdfPage GetPdfPage(IPdfDocument document, int pageNumber)
        {
            // Uses the caller's document as given, with no cache lookup.
            return _pdfPageFactory(document, pageNumber);
        }

        /// <inheritdoc />
        public ITiffPage GetTiffPage(string path)
        {
            return _tiffPageFactory(path);
        }

        /// <inheritdoc />
        public IImageFile GetImageFile(string path)
        {
            return _imageFileFactory(path);
        }

        /// <inheritdoc />
        public IAudiovisualFile GetAudiovisualFile(string path)
        {
            return _audioVisualFileFactory(path);
        }

        /// <inheritdoc />
        public IImageableFile GetImageableFile(Page page)
        {
            // The case is held for the whole lookup so that page attributes and paths stay valid;
            // with no open case, nothing can be resolved.
            if (!OblaRoContext.Case.TryHold(out ICaseContext caseContext))
            {
                throw new CaseNotAvailableException();
            }

            // Disposing the context releases the hold on the case, even when an exception leaves
            // the block.
            using (caseContext)
            {
                // If there's a media file path, use that
                if (!page.TryFindExistingMediaPath(out string path))
                {
                    // Otherwise just use whatever is in the path attribute
                    path = page.GetAbsoluteFilePath();
                }

                // The path is prepared before the type checks. The checks run PDF first (the only
                // type that needs the page number within the file), then TIFF, then generic image.
                path = OblaRoContext.FileManager.PreparePath(path, PathPrepareFlags.None);
                if (OblaRoContext.FileManager.IsPdfPath(path))
                {
                    int pageNumber = page.GetPageNumberInFile();
                    return GetPdfPage(path, pageNumber);
                }

                if (OblaRoContext.FileManager.IsTiffPath(path))
                {
                    return GetTiffPage(path);
                }

                if (OblaRoContext.FileManager.IsImagePath(path))
                {
                    return GetImageFile(path);
                }

                // Unknown image file type
                throw new ArgumentException("Unknown image file type: " + Path.GetFileName(path), nameof(page));
            }
        }

        /// <inheritdoc />
        public IMedia CreateMedia(IMediaParameters parameters)
        {
            // Rejects null before the runtime type dispatch below.
            Guard.IsNotNull(parameters);

            // The first matching arm wins, so parameters that implement both interfaces produce an
            // image.
            return parameters switch
            {
                IImageParameters imageParams => CreateImage(imageParams),
                IAudiovisualParameters audiovisualParams => CreateAudiovisual(audiovisualParams),
                _ => throw new ArgumentException("Cannot create media from parameters of type " +
                                                 parameters.GetType().Name, nameof(parameters))
            };
        }

        /// <inheritdoc />
        public IImageMedia CreateImage(IImageParameters parameters)
        {
            // No caching; each call yields a new image media object.
            return _imageFactory(parameters);
        }

        /// <inheritdoc />
        public IAudiovisualMedia CreateAudiovisual(IAudiovisualParameters parameters)
        {
            // No caching; each call yields a new audiovisual media object.
            return _audiovisualMediaFactory(parameters);
        }

        /// <inheritdoc />
        public async Task<ReferenceHoldingList<MediaDrawing>> GetMediaDrawings(
            IReadOnlyArray<IRecord> records,
            bool doNotRemoveFromCache,
            ICanvasContext canvasContext,
            CancellationToken token = default)
        {
            // With no open case, an empty list is returned instead of an exception.
            var media = new ReferenceHoldingList<MediaDrawing>();
            if (!OblaRoContext.Case.TryHold(out ICaseContext caseContext))
            {
                return media;
            }

            using (caseContext)
            {
                // One task per record, each producing its own reference-holding list of drawings.
                var taskList = new List<Task<ReferenceHoldingList<MediaDrawing>>>(records.Count);

                // Becomes true only after sources have loaded; otherwise the finally block clears
                // the result. A cancellation then yields an empty list, while other exceptions
                // still propagate.
                var didComplete = false;
                try
                {
                    var sets = new List<IReadOnlyArray<MediaRecordSet>>();
                    // One read context serves all records, and it is closed before any drawing is
                    // created, so drawing creation does not hold the repository open.
                    using (IRepositoryReadContext roRepo = await caseContext.Repository.OpenRead(token))
                    {
                        // Load all the set hierarchies
                        foreach (IRecord record in records)
                        {
                            token.ThrowIfCancellationRequested();
                            // Records are read one after another on the shared read context, and
                            // one set array is added per record, in input order.
                            sets.Add(await GetMediaDrawingRecordsInternal(record, roRepo));
                        }
                    }

                    // Get drawing tasks
                    foreach (IReadOnlyArray<MediaRecordSet> set in sets)
                    {
                        token.ThrowIfCancellationRequested();
                        // The tasks are started without awaiting, so drawing creation for all
                        // records runs at the same time.
                        Task<ReferenceHoldingList<MediaDrawing>> drawingsTask =
                            GetMediaDrawingsInternal(set, doNotRemoveFromCache, canvasContext, token);
                        taskList.Add(drawingsTask);
                    }

                    token.ThrowIfCancellationRequested();
                    // Task.WhenAll returns results in taskList order, so the composite keeps the
                    // drawings in the same order as the input records.
                    CompositeReadOnlyArray<MediaDrawing> composite =
                        new CompositeReadOnlyArray<MediaDrawing>((await Task.WhenAll(taskList)).SelectToArray(l => l
                            .ReadOnly), true);
                    // The result list takes the drawings here; the per-record lists are cleared in
                    // the finally block once their tasks finish.
                    media.SetItems(composite, token);
                    // DO NOT CANCEL ABOVE THIS LINE!

                    token.ThrowIfCancellationRequested();
                    // Sources for every drawing load in one pass after the list is complete, and
                    // still honour the token.
                    await media.ReadOnly.LoadSources(canvasContext, token);
                    didComplete = true;
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    // Cleanup our task list
                    foreach (var task in taskList)
                    {
                        // Each started task is awaited even after a failure, so no drawing work is
                        // still running when the method returns. A cancellation from a task is
                        // ignored here, but any other task exception is thrown from the finally
                        // block.
                        try
                        {
                            (await task).Clear();
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }

                    if (!didComplete)
                    {
                        media.Clear();
                    }
                }

                return media;
            }
        }

        /// <inheritdoc />
        public void ClearCache()
        {
            // Empties the PDF, prefetch and media caches; the case-closed handler also calls this.
            PdfCache.Clear();
            PrefetchCache.Clear();
            MediaCache.Clear();
        }

        /// <inheritdoc />
        public Task PrefetchMediaDrawings(IMediaRecord media, ICanvasContext canvasContext)
        {
            // Prefetches only the record itself, with no siblings.
            return PrefetchMediaDrawings(media, PrefetchMode.Self, canvasContext);
        }

        /// <inheritdoc />
        public async Task PrefetchMediaDrawings(IMediaRecord media, PrefetchMode mode, ICanvasContext canvasContext)
        {
            // With no open case, the prefetch is quietly skipped.
            if (!OblaRoContext.Case.TryHold(out ICaseContext caseContext))
            {
                return;
            }

            using (caseContext)
            {
                // Sets that IsCacheable rejects are dropped. For a canvas context that is not a
                // presentation context, every set is rejected and nothing is prefetched.
                IReadOnlyArray<MediaRecordSet> records =
                    (await caseContext.Repository.Read(r => MediaRecordSet.Create(media, r))).Where(m =>
                            IsCacheable(m, canvasContext))
                        .ToReadOnly();
                // No cacheable sets means there is nothing to prefetch and no token to create.
                if (records.Count == 0)
                {
                    return;
                }

                using ExecutionToken token = PrefetchMediaOp.CreateToken();

                // Prefetch in the order they'll be displayed.
                await token!.Run(async t =>
                {
                    // Sets are handled one at a time in display order, so the first one to be
                    // shown is ready first.
                    foreach (MediaRecordSet set in records)
                    {
                        // Checked between sets so that a cancelled prefetch stops before it starts
                        // more work.
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }

                        // The case context is passed along so that PrefetchInternal can open its
                        // own read context for sibling lookups.
                        await PrefetchInternal(set, mode, canvasContext, caseContext, t.CancellationToken);
                    }
                });
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Asynchronously prefetches source information for a media record and its media sub-records (L2s).
        /// Records without drawing content are skipped; be sure that there is a case available.
        /// </summary>
        /// <param name="record">Record to prefetch.</param>
        /// <param name="canvasContext">Search context.</param>
        /// <param name="repo">Open, read-only repository</param>
        /// <param name="token">Cancellation token.</param>
        protected async Task PrefetchContent(
            IMediaRecord record,
            ICanvasContext canvasContext,
            IRepositoryReadContext repo,
            CancellationToken token)
        {
            // Unlinked links and records that are not media records have nothing to draw, so they
            // are skipped.
            if (!HasDrawingContent(record))
            {
                return;
            }

            token.ThrowIfCancellationRequested();
            // Builds the set hierarchies for the record from the caller's open repository.
            IReadOnlyArray<MediaRecordSet> sets = await MediaRecordSet.Create(record, repo);

            // Errors are collected so that one failing set does not stop the others; they are
            // thrown together at the end.
            var errors = new List<Exception>();
            // Passed to CreateMedia, which multiplies the render width. For example, a resolution
            // height of 720 gives a width of 1080, or 2160 at enhancement 2.
            float enhancement = canvasContext.IsMediaEnhancementLikely() ? 2 : 1;
            foreach (MediaRecordSet set in sets)
            {
                // Sets already in the prefetch cache are not built again.
                if (PrefetchCache.Find(set) == null)
                {
                    MediaDrawing? drawing = CreateMediaDrawing(set, canvasContext, enhancement);
                    if (drawing != null)
                    {
                        try
                        {
                            // The drawing is enhanced and its sources are loaded before it is
                            // stored, so the cache only receives drawings whose loading succeeded.
                            await drawing.DoWithReferences(
                                async d =>
                                {
                                    await d.EnhanceChecked(canvasContext, token: token);
                                    await d.LoadSources(canvasContext, token: token);
                                    PrefetchCache.FindOrAdd(set, _ => drawing);
                                },
                                token);
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is rethrown at once rather than collected, so the
                            // prefetch stops right away.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            errors.Add(ex);
                        }
                    }
                }
            }

            if (errors.Count > 0)
            {
                // Thrown only after every set has been tried, with one inner exception per failed
                // set.
                throw new AggregateException(errors);
            }
        }

        /// <summary>
        /// Calls <see cref="PrefetchContent"/> but uses a <see cref="PrefetchMode"/> to determine
        /// what gets prefetched.
        /// </summary>
        /// <param name="record">Record to prefetch.</param>
        /// <param name="mode">Prefetch mode.</param>
        /// <param name="canvasContext">Search context.</param>
        /// <param name="caseContext">Case context.</param>
        /// <param name="token">Cancellation token.</param>
        protected async Task PrefetchInternal(
            MediaRecordSet record,
            PrefetchMode mode,
            ICanvasContext canvasContext,
            ICaseContext caseContext,
            CancellationToken token)
        {
            IMediaRecord? media = record.MediaRecord;
            // Nothing is prefetched for mode None, for a set without a media record, or for a
            // record without drawing content.
            if (mode == PrefetchMode.None || media == null || !HasDrawingContent(media))
            {
                return;
            }

            token.ThrowIfCancellationRequested();
            var toPrefetch = new List<IMediaRecord>();
            // The mode is a set of flags, so any mix of next, previous and self can be asked for
            // in one call.
            bool prefetchNext = mode.HasFlag(PrefetchMode.NextSibling);
            bool prefetchPrevious = mode.HasFlag(PrefetchMode.PreviousSibling);
            bool prefetchSelf = mode.HasFlag(PrefetchMode.Self);

            using IRepositoryReadContext repo = await caseContext.Repository.OpenRead(token);
            var siblingsHandled = false;
            if (prefetchPrevious || prefetchNext)
            {
                IRecord? refRecord = record.ReferringRecord;
                if (refRecord is IChildRecord child)
                {
                    siblingsHandled = true;
                    token.ThrowIfCancellationRequested();
                    IMediaRecord? next;
                    // A sibling is added only when it exists and is a media record.
                    if (prefetchNext && (next = await child.GetNextSibling(repo) as IMediaRecord) != null)
                    {
                        toPrefetch.Add(next);
                    }

                    token.ThrowIfCancellationRequested();
                    IMediaRecord? previous;
                    if (prefetchPrevious &&
                        (previous = await child.GetPreviousSibling(repo) as IMediaRecord) != null)
                    {
                        toPrefetch.Add(previous);
                    }
                }
            }

            // Fallback for a referring L1 media with a file: if ChildCount is 3, the child at
            // index 1 is treated as the next record; if ChildCount is 1, nothing is added.
            // Previous siblings have no fallback.
            if (prefetchNext && !siblingsHandled)
            {
                if (record.ReferringRecord is IL1MediaWithFile l1Media && l1Media.ChildCount > 1)
                {
                    token.ThrowIfCancellationRequested();
                    if (await l1Media.GetChildAt(1, repo) is IMediaRecord next)
                    {
                        toPrefetch.Add(next);
                    }
                }
            }

            // The record itself is prefetched only when the Self flag is set.
            if (prefetchSelf)
            {
                token.ThrowIfCancellationRequested();
                toPrefetch.Add(media);
            }

            // All collected records are prefetched at the same time over the shared read context,
            // which is disposed only after every one of them has finished.
            await Task.WhenAll(toPrefetch.Select(m => PrefetchContent(m, canvasContext, repo, token)));
        }

        /// <summary>
        /// Gets the list of hierarchies associated with the record.
        /// </summary>
        /// <param name="record">Record to search.</param>
        /// <param name="repo">Repository.</param>
        protected static async Task<IReadOnlyArray<MediaRecordSet>> GetMediaDrawingRecordsInternal(
            IRecord record,
            IRepositoryReadContext repo)
        {
            // Returns an empty array rather than skipping the record, so GetMediaDrawings keeps
            // one entry per input record.
            if (!HasDrawingContent(record))
            {
                return ReadOnlyArray<MediaRecordSet>.Empty;
            }

            // The set hierarchies are read through the caller's open repository.
            return await MediaRecordSet.Create(record, repo);
        }

        /// <summary>
        /// Creates media drawings that represent the given hierarchies.
        /// </summary>
        /// <param name="records">Records to create media drawings for.</param>
        /// <param name="doNotRemoveFromCache">True indiciates that prefetched drawings should remain in the cache; otherwise they are removed.</param>
        /// <param name="canvasContext">Context for the canvas that will display the drawings.</param>
        /// <param name="token">Cancellation token.</param>
        protected async Task<ReferenceHoldingList<MediaDrawing>> GetMediaDrawingsInternal(
            IReadOnlyArray<MediaRecordSet> records,
            bool doNotRemoveFromCache,
            ICanvasContext canvasContext,
            CancellationToken token)
        {
            // Owns the references to the drawings created for these sets; it is cleared if
            // anything fails.
            var drawings = new ReferenceHoldingList<MediaDrawing>();
            try
            {
                foreach (var r in records)
                {
                    // Empty sets are skipped because CreateMediaDrawing refuses them.
                    if (!r.IsEmpty)
                    {
                        token.ThrowIfCancellationRequested();

                        MediaDrawing? drawing = null;
                        // Only cacheable sets, those on a presentation canvas under a scene
                        // record, look in the prefetch cache.
                        if (IsCacheable(r, canvasContext))
                        {
                            try
                            {
                                // Try finding from prefetch cache first.
                                drawing = PrefetchCache.FindAndRemove(r, drawings);
                                if (drawing != null)
                                {
                                    // For cached drawings, we need to replace the record, so the text is up-to-date.
                                    drawing.ReplaceRecord(r, false);
                                    // When the caller wants the cache kept, a clone is added back
                                    // if the found drawing is no longer in the cache, so the
                                    // caller keeps the original and the cache keeps a copy.
                                    if (doNotRemoveFromCache && !PrefetchCache.Contains(drawing))
                                    {
                                        var clone = (MediaDrawing)drawing.Clone(true);
                                        await clone.DoWithReferences(d => PrefetchCache.FindOrAdd(r, _ => clone),
                                                                     token);
                                    }
                                }
                            }
                            catch (DeadlockException)
                            {
                            }
                        }

                        // A cache miss, a non-cacheable set and a DeadlockException from the cache
                        // all leave the drawing null, so a new drawing is built.
                        if (drawing == null)
                        {
                            drawing = CreateMediaDrawing(r, canvasContext);

                            if (drawing != null)
                            {
                                // Add the widget to the results so that it will not be disposed, but will remain
                                // in the cache until the next time the drawings are queried, or the cache is disposed.
                                await drawing.DoWithReferences(drawings.Add, token);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A partly filled list is cleared before the exception is rethrown, so its
                // drawings are released instead of left half-returned.
                drawings.Clear();
                throw;
            }

            // Built drawings come back in the same order as the sets they came from.
            return drawings;
        }

        /// <summary>
        /// Finds or creates a media source for the specified record hierarchy.
        /// </summary>
        /// <param name="record">Record hierarchy.</param>
        /// <param name="canvasContext">Canvas context in which the media drawing will be presented.</param>
        /// <param name="enhancement">Optional; media/image quality multiplier.</param>
        protected MediaDrawing? CreateMediaDrawing(
            MediaRecordSet record,
            ICanvasContext canvasContext,
            float enhancement = 1)
        {
            // Preconditions: the set must not be empty, and its media source must not be an L1
            // media record.
            Guard.IsFalse(record.IsEmpty);
            Guard.IsFalse(record.MediaSourceRecord is IL1Media);

            // Get media for fill brush
            IMedia? media = null;
            try
            {
                // Document, Page and Treatment sets share one media object per set through the
                // media cache; other types get their own.
                if (CanShareMediaSource(record))
                {
                    try
                    {
                        media = MediaCache.FindOrAdd(record, r => CreateMedia(r, canvasContext, enhancement));
                    }
                    catch (DeadlockException)
                    {
                    }
                }

                // Used when the set cannot share media, or when the cache threw a
                // DeadlockException or returned null.
                media ??= CreateMedia(record, canvasContext, enhancement);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Cancellation is ignored, and any other failure is only logged at Info level.
                // Either way the media stays null and the drawing is built with a transparent fill
                // instead of failing.
                Log.Info("Failed to create media source: " + ex.Message,
                         LogAspect.Media_Lifecycle, "CreateMediaDrawing");
            }

            // Get L2 media attributes for rotation
            IMediaAttributes? attributes = record.MediaRecord?.FindL2Media()?.Attributes;
            // Rotation comes from the L2 media attributes of a page or segment; any other
            // attributes, or none, give 0 degrees.
            float rotation = attributes switch
            {
                PageAttributes page => page.RotationDegrees,
                SegmentAttributes segment => segment.RotationDegrees,
                _ => 0
            };

            // Used when no media could be created, so the drawing still exists but draws nothing.
            Brush brush = Brushes.Transparent;
            if (media != null)
            {
                brush = new MediaBrush { Media = media, Rotation = rotation };
            }

            // The drawing class follows the media's runtime type; null media, or media of another
            // kind, gives a plain MediaDrawing.
            MediaDrawing drawing = media switch
            {
                IImageMedia => new ImageDrawing(record)
                {
                    Style = { Fill = brush }
                },
                IAudiovisualMedia => new AudiovisualDrawing(record)
                {
                    Style = { Fill = brush }
                },
                _ => new MediaDrawing(record)
                {
                    Style = { Fill = brush }
                },
            };

            return drawing;
        }

        /// <summary>
        /// Indicates whether the given record set can share media.
        /// </summary>
        /// <param name="record">Record to check.</param>
        protected static bool CanShareMediaSource(MediaRecordSet record)
        {
            // Designation is left out here, although IsCacheable accepts it, so designations can
            // be prefetched but never share a media object.
            return record.MediaRecord is Document or Page or Treatment;
        }

        /// <summary>
        /// Indicates whether the specified records are cacheable.
        /// </summary>
        /// <param name="record">Record.</param>
        /// <param name="canvasContext">Context for the canvas that will display the drawing.</param>
        protected static bool IsCacheable(MediaRecordSet record, ICanvasContext canvasContext)
        {
            // Only presentation canvases use the caches.
            if (canvasContext is not IPresentationContext)
            {
                return false;
            }

            // Both parts must hold: a Document, Page, Treatment or Designation media record, and a
            // scene record that refers to it.
            return record.MediaRecord is Document or Page or Treatment or Designation &&
                   record.ReferringRecord is ISceneRecord;
        }

        /// <summary>
        /// Checks whether the record contains searchable media content.
        /// </summary>
        /// <param name="record">Record to check.</param>
        protected static bool HasDrawingContent(IRecord record)
        {
            // The Link arm is checked first. A link with null attributes counts as content,
            // because the null check falls back to false, so the result is true; only a link with
            // Unlink set is excluded.
            return record switch
            {
                Link link => !(link.Attributes?.Unlink ?? false),
                IMediaRecord => true,
                _ => false
            };
        }

        /// <summary>
        /// Creates a media object to use for the given record hierarchy.
        /// </summary>
        /// <param name="record">Record to create a media objects.</param>
        /// <param name="canvasContext">Context for the canvas that will display the drawing.</param>
        /// <param name="enhancement">Optional; media/image quality multiplier.</param>
        protected IMedia CreateMedia(
            MediaRecordSet record,
            ICanvasContext canvasContext,
            float enhancement = 1)
        {
            // An empty set has no source record to render.
            if (record.IsEmpty)
            {
                throw new InvalidOperationException("Cannot create source from empty record set.");
            }

            // The case must be open to resolve file paths and page files; the hold is released
            // when the using block ends.
            if (!OblaRoContext.Case.TryHold(out ICaseContext caseContext))
            {
                throw new CaseNotAvailableException();
            }

            using (caseContext)
            {
                IMediaRecord? mediaRecord = record.MediaRecord;
                IMediaSourceRecord? sourceRecord = record.MediaSourceRecord;

                // Treatments are rendered with at least double quality
                if (mediaRecord is Treatment && enhancement < 2)
                {
                    // For example, a treatment requested at enhancement 1 is raised to 2, which
                    // doubles its render width.
                    enhancement = 2;
                }

                // The canvas resolution height sets the base width, with a floor of 1080. A height
                // of 720 gives 1080, and a height of 1440 gives 1440.
                float width = Math.Max(canvasContext.Resolution.Height, 1080f);
                // The 1.01 threshold leaves the width unchanged at enhancement 1; at 2, a width of
                // 1440 becomes 2880.
                if (enhancement > 1.01)
                {
                    width *= enhancement;
                }

                IMedia? media = null;
                // Null when there is no source record; the switch then falls to the default case
                // and throws.
                string? path = sourceRecord?.GetAbsoluteFilePath();
                switch (sourceRecord)
                {
                    // Only pages whose path is document media reach this case. GetImageableFile
                    // picks a PDF, TIFF or image file, and the width is rounded up to whole
                    // pixels.
                    case Page page when OblaRoContext.FileManager.IsMediaPath(path, MediaType.Document):
                        // Pages can be PDF, TIFF or image source
                        media = CreateImage(new ImageParameters(GetImageableFile(page), (int)Math.Ceiling(width))
                        {
                            SuppressStampsWithName = canvasContext.Settings.SuppressPdfAnnotations,
                        });
                        break;

                    // Segment records are handled only when their path is audiovisual segment
                    // media; otherwise they fall to the default case.
                    case ISegmentRecord when OblaRoContext.FileManager.IsMediaPath(path,
                                                                                  MediaType.AudiovisualSegment):
                    {
                        // An existing media file found for the record is used in place of the path
                        // attribute.
                        if (sourceRecord.TryFindExistingMediaPath(out string? actualPath))
                        {
                            path = actualPath;
                        }

                        var avParams = new AudiovisualParameters(GetAudiovisualFile(path))
                        {
                            PlayerDispatcher = canvasContext.Dispatcher
                        };

                        // A clip with a limit gets a cue range from its start to stop time and
                        // begins playing at the start. Playback is held inside that range only for
                        // a Designation.
                        if (mediaRecord is IClipRecord { Limit: Limit limit } clip)
                        {
                            avParams.CueRange = new TimeRange(limit.StartTime, limit.StopTime);
                            avParams.Position = limit.StartTime;
                            avParams.IsPositionRestrictedToCueRange = clip is Designation;
                        }

                        media = CreateAudiovisual(avParams);
                        break;
                    }

                    // Any other source type, or a page or segment whose path does not match the
                    // expected media type, ends here.
                    default:
                        throw new InvalidOperationException("Cannot create source from record of type " +
                                                            sourceRecord?.MediaType + ". " +
                                                            "(Path=" + path + ")");
                }

                // Guards the switch result before it is returned as a non-null media object.
                Guard.IsNotNull(media);
                return media;
            }
        }

        /// <summary>
        /// Gets the number of files to keep in the prefetch cache.
        /// If we are preloading pages, we need a small count.
        /// If we are not preloading pages and scene plot performance is bad, we might have to bump up this number.
        /// </summary>
        private void UpdateCacheSize()
        {
            // One setting bounds both the prefetch and media caches; the PDF cache is not bounded
            // by it.
            int count = OblaRoContext.AppSettings.Presentation.MediaPrefetchCacheCount;
            PrefetchCache.MaxCount = count;
            MediaCache.MaxCount = count;
        }

        private Task HandleCaseClosed(object sender, CaseClosedMessage message, CancellationToken token)
        {
            // Runs on case close so that no cache keeps objects from the closed case; nothing is
            // awaited, so a completed task is returned.
            ClearCache();
            return Task.CompletedTask;
        }

        private void HandlePresentationSettingPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a change to the prefetch cache count matters; other presentation settings are
            // ignored.
            if (e.PropertyName == nameof(PresentationSettings.MediaPrefetchCacheCount))
            {
                // The resize runs on the thread pool so the handler returns at once; a fault is
                // logged rather than thrown to the caller that raised the event.
                Task.Run(UpdateCacheSize).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            }
        }

        #endregion
    }
}
