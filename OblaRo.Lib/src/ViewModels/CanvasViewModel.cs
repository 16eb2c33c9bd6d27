/*
 * Keeps presentation state for a canvas that shows case media. It wraps an ICanvasList and turns
 * that list's events into bindable flags, pane labels, a media problem list and a screen
 * transform. Assigning Content unbinds the old list and binds the new one. It then replays the
 * list's media drawings through OnContentChanged, which refreshes content flags, media problems,
 * timeline ranges and labels in that order. Size changes flow from AvailableSize to
 * AvailableResolution to UpdateTransformToScreen, which letterboxes the canvas into the available
 * area. Registration with the canvas context and the size subscription last only from
 * OnViewAppeared to OnViewDisappeared, and most refresh work runs only while a case context can be
 * held.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Spatial;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;
using static System.Math;

namespace OblaRo.ViewModels
{
   /// <summary>
   /// Subclasses extend the virtual hooks such as BindContent, OnContentChanged,
   /// OnActiveRecordChanged and the timeline callbacks. The base hooks do the refreshing, so an
   /// override that skips its base loses that work.
   /// </summary>
   public abstract class CanvasViewModel : CloseableViewModelBase, ICanvasViewModel, IHasCanvasContext
   {
      private Size _availableSize;
      private Size _availableResolution;
      private bool _isInteractionEnabled;
      private bool _hasPageContent;
      private bool _hasDepositionContent;
      private bool _hasAudiovisualContent;
      private bool _isPageContentActive;
      private bool _isDepositionContentActive;
      private bool _isAudiovisualContentActive;
      private bool _isMediaLoading;
      private bool _isMediaLoaded;
      private bool _isMediaMissing;
      private bool _isMediaFailed;
      private bool _isVideoHidden;
      private bool _isPaneContentLocked;
      private bool _canLockPaneContent;
      private bool _isSettingsVisible;
      private ICanvasList _content;
      private Graphics.ICanvas _canvas;
      private IRenderer _renderer;
      private string _firstPaneMediaLabel = String.Empty;
      private string _secondPaneMediaLabel = String.Empty;

      public event EventHandler? TransformChanged;
      public event EventHandler<ValueChangeEventArgs<Size>>? AvailableResolutionChanged;
      public event EventHandler<ItemEventArgs<ICanvasList>>? ContentChanged;

      /// <summary>
      /// Mutable matrix that UpdateTransformToScreen rewrites in place; outside code sees it only
      /// through the read-only TransformToScreen.
      /// </summary>
      protected ScaleTranslateMatrix TransformToScreenInternal { get; } = new();
      public IObservableList<ICanvasDrawing> ContextualContent { get; } = new ObservableList<ICanvasDrawing>();
      public ObservableList<CanvasDrawing> SelectedContent { get; } = new();
      public ObservableList<CanvasDrawing> HoveredContent { get; } = new();
      public ObservableList<MediaProblemViewModel> MediaProblems { get; } = new();
      protected bool AutoRegisterWhileShown { get; set; }

      public new ICanvasViewModelContext ViewModelContext => (ICanvasViewModelContext)base.ViewModelContext;
      public ICanvasViewModelContext CanvasContext => ViewModelContext;
      ICanvasContext IHasCanvasContext.CanvasContext => ViewModelContext;
      public IScaleTranslateMatrix TransformToScreen => TransformToScreenInternal;
      public ITimelineViewModel TimelineModel { get; }
      /// <summary>
      /// Null whenever the view is not shown, so pane switching does nothing and HasActiveTimeline
      /// reports false until the view appears.
      /// </summary>
      public Drawing.ICanvas? ActiveCanvas => IsShown ? Content.ActiveCanvas : null;

      public Graphics.ICanvas Canvas
      {
         get => _canvas;
         set
         {
            // Setters using this four-argument form stop when the value is unchanged and raise
            // OnPropertyChanged themselves, after any dependent work.
            if (!Notifier.SetProperty(ref _canvas, value, out _, true))
               return;

            OnPropertyChanged();
         }
      }

      public IRenderer Renderer
      {
         get => _renderer;
         set
         {
            if (!Notifier.SetProperty(ref _renderer, value, out _, true))
               return;

            OnPropertyChanged();
         }
      }

      public ICanvasList Content
      {
         get => _content;
         set
         {
            // The old list is unbound before the new one is bound, so its event handlers and
            // renderer reference are released; on a first assignment oldValue is null and only
            // binding happens.
            if (!Notifier.SetProperty(ref _content, value, out ICanvasList? oldValue, true))
               return;

            if (oldValue is not null)
               UnbindContent(oldValue);

            if (value is not null)
               BindContent(value);

            // The new list's media drawings count as added and the old list's as removed; for
            // example, swapping lists clears a selection whose first item came from the old list.
            OnContentChanged(
               value?.DescendantMediaDrawings ?? ReadOnlyArray<CanvasDrawing>.Empty,
               oldValue?.DescendantMediaDrawings ?? ReadOnlyArray<CanvasDrawing>.Empty);

            Notifier.RaiseEvent(ContentChanged, new ItemEventArgs<ICanvasList>(value));

            // ActiveCanvas is derived from Content, so its change notice is raised here too.
            OnPropertyChanged(nameof(ActiveCanvas));
            OnPropertyChanged();
         }
      }

      public Size AvailableResolution
      {
         get => _availableResolution;
         protected set
         {
            if (!Notifier.SetProperty(ref _availableResolution, value, out Size oldValue, true))
               return;

            // The transform is rebuilt before listeners hear of the new resolution, so handlers of
            // AvailableResolutionChanged already see the matching TransformToScreen.
            OnAvailableResolutionChanged();
            Notifier.RaiseEvent(AvailableResolutionChanged, new ValueChangeEventArgs<Size>(oldValue, value), true);

            OnPropertyChanged();
         }
      }

      public Size AvailableSize
      {
         get => _availableSize;
         set
         {
            if (!Notifier.SetProperty(ref _availableSize, value, out _, true))
               return;

            // By default OnAvailableSizeChanged copies the size into AvailableResolution, which in
            // turn rebuilds the transform.
            OnAvailableSizeChanged();
            OnPropertyChanged();
         }
      }

      /// <summary>
      /// <see langword="true" /> if the canvas has separate panes and the content of the first pane should be locked (preserved)
      /// while playing the content in the other pane. When the flag is cleared again, the pane should hide/remove the media of
      /// the <i>previous</i> record set if the media still matches the media of the active record set and the media container
      /// does not contain any other media (i.e. there is only one pane or media source is loaded into all panes). If the flag
      /// is cleared and no other media is in the panes, the first pane should load the media, whereas the content of the
      /// second pane should be hidden/removed if loaded.
      /// </summary>
      public bool IsPaneContentLocked
      {
         get => _isPaneContentLocked;
         set
         {
            // A change runs OnPaneContentLockedChanged, which pushes the flag to every media pane.
            // RefreshContentInfo also writes this property, so a content refresh can change pane
            // locking.
            if (!Notifier.SetProperty(ref _isPaneContentLocked, value, out _, true))
               return;

            OnPaneContentLockedChanged();
            OnPropertyChanged();
         }
      }

      public bool CanLockPaneContent
      {
         get => _canLockPaneContent;
         set
         {
            if (!Notifier.SetProperty(ref _canLockPaneContent, value, out _, true))
               return;

            OnPropertyChanged();
         }
      }

      public bool IsSettingsVisible
      {
         get => _isSettingsVisible;
         set => Notifier.SetProperty(ref _isSettingsVisible, value);
      }

      public bool IsInteractionEnabled
      {
         get => _isInteractionEnabled;
         set => Notifier.SetProperty(ref _isInteractionEnabled, value);
      }

      public bool HasPageContent
      {
         get => _hasPageContent;
         set => Notifier.SetProperty(ref _hasPageContent, value);
      }

      public bool HasAudiovisualContent
      {
         get => _hasAudiovisualContent;
         set
         {
            if (!Notifier.SetProperty(ref _hasAudiovisualContent, value, out _, true))
               return;

            // The combined flag depends on this one, so both notify.
            OnPropertyChanged(nameof(HasAudiovisualOrDepositionContent));
            OnPropertyChanged();
         }
      }

      public bool HasDepositionContent
      {
         get => _hasDepositionContent;
         set
         {
            if (!Notifier.SetProperty(ref _hasDepositionContent, value, out _, true))
               return;

            OnPropertyChanged(nameof(HasAudiovisualOrDepositionContent));
            OnPropertyChanged();
         }
      }

      public bool HasAudiovisualOrDepositionContent => HasAudiovisualContent || HasDepositionContent;

      public bool IsPageContentActive
      {
         get => _isPageContentActive;
         set => Notifier.SetProperty(ref _isPageContentActive, value);
      }

      public bool IsAudiovisualContentActive
      {
         get => _isAudiovisualContentActive;
         set
         {
            if (!Notifier.SetProperty(ref _isAudiovisualContentActive, value, out _, true))
               return;

            OnPropertyChanged(nameof(IsAudiovisualOrDepositionContentActive));
            OnPropertyChanged();
         }
      }

      public bool IsDepositionContentActive
      {
         get => _isDepositionContentActive;
         set
         {
            if (!Notifier.SetProperty(ref _isDepositionContentActive, value, out _, true))
               return;

            OnPropertyChanged(nameof(IsAudiovisualOrDepositionContentActive));
            OnPropertyChanged();
         }
      }

      public bool IsAudiovisualOrDepositionContentActive =>
         IsAudiovisualContentActive || IsDepositionContentActive;

      public bool IsMediaLoaded
      {
         get => _isMediaLoaded;
         set => Notifier.SetProperty(ref _isMediaLoaded, value);
      }

      public bool IsMediaMissing
      {
         get => _isMediaMissing;
         set
         {
            if (Notifier.SetProperty(ref _isMediaMissing, value))
            {
               // IsMediaErrored is derived, so it is re-notified only when this flag actually
               // changed.
               OnPropertyChanged(nameof(IsMediaErrored));
            }
         }
      }

      public bool IsMediaFailed
      {
         get => _isMediaFailed;
         set
         {
            if (Notifier.SetProperty(ref _isMediaFailed, value))
            {
               OnPropertyChanged(nameof(IsMediaErrored));
            }
         }
      }

      public bool IsMediaErrored => IsMediaFailed || IsMediaMissing;

      public bool IsMediaLoading
      {
         get => _isMediaLoading;
         set => Notifier.SetProperty(ref _isMediaLoading, value);
      }

      public string FirstPaneMediaLabel
      {
         get => _firstPaneMediaLabel;
         set
         {
            if (!Notifier.SetProperty(ref _firstPaneMediaLabel, value, out _, true))
               return;

            OnPropertyChanged();
         }
      }

      public string SecondPaneMediaLabel
      {
         get => _secondPaneMediaLabel;
         set
         {
            if (!Notifier.SetProperty(ref _secondPaneMediaLabel, value, out _, true))
               return;

            // HasSecondPaneMedia is true only for a non-blank label, so clearing this label turns
            // it false.
            OnPropertyChanged(nameof(HasSecondPaneMedia));
            OnPropertyChanged();
         }
      }

      public bool HasSecondPaneMedia => !String.IsNullOrWhiteSpace(SecondPaneMediaLabel);

      /// <summary>
      /// False when no canvas is active, including while the view is hidden.
      /// </summary>
      public bool HasActiveTimeline => ActiveCanvas?.Children.Timeline.PlaybackState.IsInitialized ?? false;
      public bool HasMediaProblems => MediaProblems.Count > 0;

      public bool IsVideoHidden
      {
         get => _isVideoHidden;
         set => Notifier.SetProperty(ref _isVideoHidden, value);
      }

      protected CanvasViewModel(ICanvasViewModelContext canvasContext)
         : this(new CanvasList(canvasContext, canvasContext.OblaRoContext),
                new Graphics.Canvas(canvasContext),
                canvasContext.CreateRenderer(),
                canvasContext)
      { }

      /// <summary>
      /// TimelineModel is created before Content is assigned because BindContent writes
      /// TimelineModel.Timeline. The Content assignment therefore already binds the list and runs
      /// OnContentChanged during construction.
      /// </summary>
      protected CanvasViewModel(ICanvasList content, Graphics.ICanvas canvas, IRenderer renderer, ICanvasViewModelContext canvasContext) : base(canvasContext)
      {
         Guard.IsNotNull(content, nameof(content));

         TimelineModel = canvasContext.CreateTimelineModel();
         Content = content;

         // Backing fields are set directly, so the Canvas and Renderer setters' notifications are
         // not raised here.
         _content = content;
         _canvas = canvas;
         _renderer = renderer;

         IsInteractionEnabled = true;

         TimelineModel.PositionChanged += TimelineModel_PositionChanged;
         TimelineModel.ViewRangeChanged += TimelineModel_ViewRangeChanged;
         MediaProblems.ItemsChanged += FailedMedia_ItemsChanged;

         this.SetViewSynchronizationEnabled(MediaProblems, isEnabled: true);
      }

      public void SetNextPaneActive()
      {
         // Does nothing when the view is hidden or the active canvas has no media container.
         ActiveCanvas?.MediaContainer?.SetNextPaneActive();
      }

      public void SetPreviousPaneActive()
      {
         ActiveCanvas?.MediaContainer?.SetPreviousPaneActive();
      }

      public bool SetDesiredResolution(Size unscaledResolution, Vector dpiScale, float additionalEnhancementFactor)
      {
         // Example: unscaled 1000x500 at DPI scale (1.5, 1.5) with factor 2 gives 3000x1500. The
         // method returns false and changes nothing when the result is equivalent to the current
         // AvailableSize.
         Size desiredResolution = unscaledResolution * dpiScale * additionalEnhancementFactor;
         if (desiredResolution.IsEquivalent(AvailableSize))
            return false;

         AvailableSize = desiredResolution;
         return true;
      }

      protected virtual bool TryGetTimelineRanges(out TimeRange active, out TimeRange view)
      {
         // Null content falls back to an empty timeline.
         ITimeline activeTimeline = Content?.Timeline ?? Timeline.Empty;
         active = activeTimeline.TotalRange;

         TimeSpan windowBegin = active.Begin;
         TimeSpan windowEnd = active.End;
         // The second range value is the active end in seconds capped at 30: an end of 45 s gives
         // 30 s, an end of 12 s gives 12 s. The base version always succeeds; an override that
         // returns false makes ResetTimelineRanges do nothing.
         TimeSpan windowSpan = TimeSpan.FromSeconds(Min(30, windowEnd.TotalSeconds));

         view = new TimeRange(windowBegin, windowSpan);
         return true;
      }

      protected virtual void BindContent(ICanvasList content)
      {
         // The renderer reference taken here is released in UnbindContent; the two must stay
         // paired.
         content.Renderer.AddReference();

         content.ActiveRecordChanged += HandleContentActiveRecordChanged;
         content.MediaStatusChanged += HandleContentMediaStatusChanged;
         content.DescendantCollectionChanged += HandleDescendantCollectionChanged;
         content.DescendantMediaRecordsChanged += HandleContentMediaRecordsChanged;
         content.DescendantMediaRecordsDeleted += Content_DescendantMediaRecordsDeleted;
         content.Blanked += HandleContentBlankChanged;
         content.Unblanked += HandleContentBlankChanged;

         // The timeline model follows the bound list's timeline.
         TimelineModel.Timeline = content.Timeline;
      }

      protected virtual void UnbindContent(ICanvasList content)
      {
         content.ActiveRecordChanged -= HandleContentActiveRecordChanged;
         content.MediaStatusChanged -= HandleContentMediaStatusChanged;
         content.DescendantCollectionChanged -= HandleDescendantCollectionChanged;
         content.DescendantMediaRecordsChanged -= HandleContentMediaRecordsChanged;
         content.DescendantMediaRecordsDeleted -= Content_DescendantMediaRecordsDeleted;
         content.Blanked -= HandleContentBlankChanged;
         content.Unblanked -= HandleContentBlankChanged;

         content.Renderer.RemoveReference();
      }

      protected virtual IReadOnlyArray<IMediaRecord> GetMediaLabelRecords()
      {
         ICanvasList? content = Content;
         // Null content and blanked content both yield no records, which clears both pane labels.
         if (content?.IsBlanked() != false)
            return ReadOnlyArray<IMediaRecord>.Empty;

         // Records of deposition, deposition segment, designation and link types are excluded,
         // along with nulls and equivalent duplicates. Order is kept, and UpdateMediaLabels uses
         // only the first two.
         List<IMediaRecord> activeRecords = content.DescendantMediaRecords
            .Select(r => r.MediaRecord)
            .Where(r => !r.IsOfAnyType<Deposition, DepositionSegment, Designation, Link>())
            .WhereNotNull()
            .DistinctByEquivalence()
            .ToList();

         // When the setting is on, scene records attached to deposition segments or designations
         // are appended after the media records. They therefore reach a label only if fewer than
         // two media records precede them.
         if (AppSettings.Presentation.StatusBarSettings.ShowDesignationSceneId)
         {
            activeRecords.AddRange(
               content.DescendantMediaRecords
                  .Select(r => r.SceneRecord)
                  .Where(r => r?.Attachment.IsOfAnyType<DepositionSegment, Designation>() == true)
                  .WhereNotNull()
                  .DistinctByEquivalence());
         }

         return activeRecords.AsReadOnlyArray();
      }

      protected void ResetTimelineRanges(AudiovisualDrawing? drawing, bool resetWaveform)
      {
         // Nothing is reset unless ranges are available and a case context can be held; the using
         // block releases the hold.
         if (!TryGetTimelineRanges(out TimeRange active, out TimeRange view))
            return;

         if (!ViewModelContext.Case.TryHold(out ICaseContext? caseContext))
            return;

         using (caseContext)
         {
            // grab any current audiovisual media that exists, even if not visible
            string? paneAvPath = null;
            ICanvasList? content = Content;
            Drawing.Canvas? activeCanvas = content?.ActiveCanvas;
            // An empty view or a missing active canvas leaves paneAvPath null, which becomes the
            // waveform source.
            if (!view.IsEmpty && activeCanvas is not null)
            {
               // Prefers the given drawing, then the active pane's media. If that is not
               // audiovisual, the first descendant whose source record has an audiovisual file is
               // used instead, even if it is not visible.
               MediaDrawing? latestMedia = drawing ?? activeCanvas.ActivePane?.ActiveMedia;
               if (latestMedia?.Media is not IAudiovisualMedia)
               {
                  latestMedia = content!.DescendantMediaDrawings.FirstOrDefault(m => m.RecordSet.MediaSourceRecord is IMediaRecordWithFile<IAudiovisualFile>);
                  _ = latestMedia?.Media;
               }

               // paneAvPath stays null when there is no source record or no existing file for it.
               IMediaSourceRecord? paneAvSourceRecord = latestMedia?.RecordSet.MediaSourceRecord;
               if (paneAvSourceRecord is null ||
                   !paneAvSourceRecord.TryFindExistingMediaPath(out paneAvPath))
               {
               }
            }

            TimelineModel.ActiveRange = active;
            // The waveform is reloaded when asked, or when its source path differs from the
            // current one, e.g. switching from one video to another or to none.
            resetWaveform |= TimelineModel.WaveformSourcePath != paneAvPath;
            if (resetWaveform)
               TimelineModel.SetWaveform(paneAvPath, view);

            // Labels are refreshed as part of every timeline reset that gets past the case check.
            UpdateMediaLabels();
         }
      }

      /// <summary>
      /// Overload that recomputes the label records from the current content.
      /// </summary>
      protected void UpdateMediaLabels()
      {
         UpdateMediaLabels(GetMediaLabelRecords());
      }

      protected virtual void UpdateMediaLabels(IReadOnlyArray<IMediaRecord> records)
      {
         string firstPaneLabel = String.Empty;
         string secondPaneLabel = String.Empty;
         // No records leaves both labels empty, one record sets only the first label, and records
         // beyond the second are ignored.
         if (records.Count > 0)
         {
            firstPaneLabel = GetMediaLabel(records[0]);
            if (records.Count > 1)
               secondPaneLabel = GetMediaLabel(records[1]);
         }

         FirstPaneMediaLabel = firstPaneLabel;
         SecondPaneMediaLabel = secondPaneLabel;
      }

      private string GetMediaLabel(IMediaRecord record)
      {
         // The audiovisual name is used only when the status bar setting is on, the record is of
         // an audiovisual type and a name is found; otherwise the barcode is shown.
         if (AppSettings.Presentation.StatusBarSettings.ShowAudiovisualName &&
             record.MediaType.IsAudiovisualType() &&
             TryGetAudiovisualName(record, out string avName))
         {
            return avName;
         }

         return record.Barcode;
      }

      private static bool TryGetAudiovisualName(IMediaRecord record, out string avName)
      {
         // Even though Video has a Name, ignore it since its Parent has the real name
         if (record.MediaType.EqualsAny(MediaType.Clip, MediaType.AudiovisualSegment))
         {
            // prefer record name if it was explicitly provided
            if (!String.IsNullOrWhiteSpace(record.Name))
            {
               avName = record.Name;
               return true;
            }

            // fall back to source name if it exists
            string? name = record.MediaSourceRecord?.Name;
            if (name is not null && !String.IsNullOrWhiteSpace(name))
            {
               avName = name;
               return true;
            }

            // if the audiovisual name wasn't explictly given, then it should use the parent media record name
            string? parentName = record.MediaSourceRecord?.Parent?.Name;
            if (parentName is not null && !String.IsNullOrWhiteSpace(parentName))
            {
               avName = parentName;
               return true;
            }
         }

         // Any other media type, or a clip or segment with no non-blank name at any of the three
         // levels, yields an empty name and false.
         avName = String.Empty;
         return false;
      }

      protected override void OnViewAppeared()
      {
         // Content must be set before the view appears.
         Guard.IsNotNull(Content, "content");

         base.OnViewAppeared();

         // Registration and the size subscription are undone in OnViewDisappeared, in reverse
         // order.
         CanvasContext.RegisterViewModel(this);
         CanvasContext.SizeChanged += HandleCanvasSizeChanged;

         // Sizes may have changed while the view was hidden, so the resolution and transform are
         // recomputed each time it appears.
         OnAvailableSizeChanged();
         UpdateTransformToScreen();

         // Replays every current media drawing as added with nothing removed, which rebuilds
         // flags, problems, waveform and labels for the shown state.
         IReadOnlyArray<CanvasDrawing> content = Content?.DescendantMediaDrawings ?? ReadOnlyArray<CanvasDrawing>.Empty;
         OnContentChanged(content, ReadOnlyArray<CanvasDrawing>.Empty);
      }

      protected override void OnViewDisappeared()
      {
         CanvasContext.SizeChanged -= HandleCanvasSizeChanged;
         CanvasContext.UnregisterViewModel(this);

         base.OnViewDisappeared();
      }

      protected virtual void OnContentChanged(IReadOnlyArray<CanvasDrawing> added, IReadOnlyArray<CanvasDrawing> removed)
      {
         // Suspending notifications on this view model and on the timeline model batches the many
         // property changes below.
         using (BeginNotifySuspensionScope())
         using (TimelineModel.BeginNotifySuspensionScope())
         {
            // clear any selected items that were removed from content
            CanvasDrawing? firstSelected = SelectedContent.FirstOrDefault();
            // Only the first selected item is checked: if it was removed, the whole selection is
            // cleared. Hover and contextual lists are cleared on any content change.
            if (removed.Contains(firstSelected))
               SelectedContent.Clear();

            HoveredContent.Clear();
            ContextualContent.Clear();

            // Without a case context the method stops after clearing, leaving media problems and
            // content flags as they were.
            if (!ViewModelContext.Case.TryHold(out ICaseContext? caseContext))
               return;

            using (caseContext)
            {
               IReadOnlyArray<MediaDrawing> mediaDrawings = (Content?.Descendants ?? ReadOnlyArray<CanvasDrawing>.Empty).OfType<MediaDrawing>().ToReadOnly();
               RefreshContentInfo();

               // add error drawings
               IReadOnlyArray<MediaProblemViewModel> mediaProblems = ReadOnlyArray<MediaProblemViewModel>.Empty;
               // Errored records become Unknown problems and missing ones become Missing problems.
               // They are collected across all drawings, with the errored models listed first.
               if (mediaDrawings.Any(d => d.HasFailedMedia))
               {
                  RecordList<IMediaRecord> erroredMedia = new();
                  RecordList<IMediaRecord> missingMedia = new();
                  foreach (MediaDrawing md in mediaDrawings)
                  {
                     foreach (IMediaRecord erroredRecord in md.ErroredMedia)
                        erroredMedia.Add(erroredRecord);

                     foreach (IMediaRecord missingRecord in md.MissingMedia)
                        missingMedia.Add(missingRecord);
                  }

                  IReadOnlyArray<MediaProblemViewModel> erroredModels = erroredMedia.SelectToReadOnly(r => CreateMediaProblemModel(r, MediaProblem.Unknown, caseContext));
                  IReadOnlyArray<MediaProblemViewModel> missingModels = missingMedia.SelectToReadOnly(r => CreateMediaProblemModel(r, MediaProblem.Missing, caseContext));

                  mediaProblems = ReadOnlyArray.Concat(erroredModels, missingModels);
               }

               // Slow-document checks run only outside a presentation and when the setting is on.
               // A PDF document whose image load time exceeds 2 seconds, e.g. 2.5 s, is reported
               // as Slow; exactly 2 s is not.
               if (!NavigationService.Presentation.IsPresenting && AppSettings.MediaBar.AutoOptimizeSlowDocs)
               {
                  TimeSpan warningWaitTime = TimeSpan.FromSeconds(2);
                  IReadOnlyArray<Document> slowDocuments = mediaDrawings
                     .Where(d =>
                     {
                        if (d.RecordSet.MediaSourceRecord?.FindL1Media() is Document doc && doc.IsPdf)
                           return (d.Media as IImageMedia)?.Info.LoadTime > warningWaitTime;

                        return false;
                     })
                     .Select(d => d.RecordSet.MediaSourceRecord?.FindL1Media() as Document)
                     .WhereNotNull()
                     .ToReadOnly();

                  if (slowDocuments.Count > 0)
                  {
                     IReadOnlyArray<MediaProblemViewModel> problemModels = slowDocuments.SelectToReadOnly(r => CreateMediaProblemModel(r, MediaProblem.Slow, caseContext));
                     mediaProblems = ReadOnlyArray.Concat(mediaProblems, problemModels);
                  }
               }

               // The problem list is replaced as a whole, which re-notifies HasMediaProblems
               // through FailedMedia_ItemsChanged.
               MediaProblems.SetItems(mediaProblems);
               OnMediaStatusChanged();

               // A waveform reset is forced only when an audiovisual drawing was added, and the
               // first added one becomes the preferred source.
               bool resetWaveform = added.OfType<AudiovisualDrawing>().Any();
               ResetTimelineRanges(added.OfType<AudiovisualDrawing>().FirstOrDefault(), resetWaveform);
            }
         }
      }

      private MediaProblemViewModel CreateMediaProblemModel(IMediaRecord record, MediaProblem problem, ICaseContext caseContext)
      {
         // A missing deposition segment whose transcript is not synced is reported as
         // NonVideoDeposition with no path.
         if (problem == MediaProblem.Missing &&
             record is DepositionSegment dSegment &&
             !MediaRecord.IsTranscriptSynced(dSegment))
         {
            return new MediaProblemViewModel(record, path: null, MediaProblem.NonVideoDeposition, this);
         }

         string? path = null;
         if (record is IMediaRecordWithFile fileRecord)
         {
            // The path is shown relative to the case folder when the file manager can express it
            // that way; otherwise the absolute path is kept.
            path = fileRecord.GetAbsoluteFilePath();
            if (ViewModelContext.FileManager.TryGetRelativePath(caseContext.CasePaths.CaseFolder, path, out string relativePath))
               path = relativePath;
         }

         return new MediaProblemViewModel(record, path, problem, this);
      }

      protected virtual void OnMediaRecordChanged()
      { }

      protected virtual void OnMediaStatusChanged()
      {
         // Null content counts as MediaStatus.None. All four flags are reassigned on every call,
         // so flags from an earlier status are cleared.
         MediaStatus status = Content?.MediaStatus ?? MediaStatus.None;
         IsMediaLoaded = status.IsAnyLoaded();
         IsMediaLoading = status.IsAny(MediaStatus.Loading);
         IsMediaMissing = status.IsAll(MediaStatus.Missing);
         IsMediaFailed = status.IsAllFailed();
      }

      protected void OnCanvasSizeChanged()
      {
         UpdateTransformToScreen();
      }

      protected void OnAvailableResolutionChanged()
      {
         UpdateTransformToScreen();
      }

      protected virtual void OnAvailableSizeChanged()
      {
         // An override can make the resolution differ from the size; the base keeps them equal.
         AvailableResolution = AvailableSize;
      }

      protected virtual void OnTimelinePositionChanged(TimeSpan position)
      { }

      protected virtual void OnTimelineViewChanged(TimeRange range)
      { }

      /// <summary>
      /// A new active record set changes which media kinds are active and which records label the
      /// panes.
      /// </summary>
      protected virtual void OnActiveRecordChanged(MediaRecordSet activeRecordSet)
      {
         RefreshContentInfo();
         UpdateMediaLabels();
      }

      public void RefreshContentInfo()
      {
         // Null or blanked content turns every content flag false.
         bool isBlanked = Content?.IsBlanked() ?? true;
         IL1Media? content = Content?.ActiveRecordSet.MediaSourceRecord?.FindL1Media();
         IReadOnlyArray<MediaDrawing> mediaDrawings = (Content?.Descendants ?? ReadOnlyArray<CanvasDrawing>.Empty).OfType<MediaDrawing>().ToReadOnly();
         IReadOnlyArray<IMediaSourceRecord> mediaSources = mediaDrawings.SelectToReadOnlyWhereNotNull(m => m.RecordSet.MediaSourceRecord);

         HasDepositionContent = !isBlanked && mediaSources.Any(r => r.FindL1Media() is Deposition);
         HasAudiovisualContent = !isBlanked && mediaSources.Any(r => r.FindL1Media() is Audiovisual);
         HasPageContent = !isBlanked && mediaSources.Any(r => r.FindL1Media() is Document);

         // A script canvas on a DesignationAnimation scene counts as page content when it holds
         // image drawings, and otherwise as deposition content.
         bool hasScript = !isBlanked && Content?.ActiveCanvas is ScriptCanvas { CurrentScene: DesignationAnimation };
         bool hasImages = !isBlanked && hasScript && mediaDrawings.OfType<ImageDrawing>().Any();
         IsPageContentActive = !isBlanked && (content is Document || hasImages);
         IsAudiovisualContentActive = !isBlanked && content is Audiovisual;
         IsDepositionContentActive = !isBlanked &&
                                     (content is Deposition || (hasScript && !hasImages));

         // Locking is offered only for a split pane list, and IsPaneContentLocked mirrors the
         // panes' own locked state.
         MediaPaneList? mediaPanes = Content?.ActiveCanvas?.MediaContainer?.Panes;
         CanLockPaneContent = !isBlanked && mediaPanes?.IsSplit == true;
         IsPaneContentLocked = !isBlanked && mediaPanes?.HasLockedContent == true;

         // Video counts as visible unless an active deposition script reports it hidden, or active
         // audiovisual content has any invisible audiovisual drawing.
         IsVideoHidden = false;
         if (IsDepositionContentActive &&
             Content?.ActiveCanvas is ScriptCanvas scriptCanvas)
         {
            IsVideoHidden = !scriptCanvas.IsVideoVisible();
         }
         else if (IsAudiovisualContentActive)
         {
            foreach (AudiovisualDrawing avDrawing in mediaDrawings.OfType<AudiovisualDrawing>())
            {
               if (!avDrawing.IsVisible)
               {
                  IsVideoHidden = true;
                  break;
               }
            }
         }
      }

      private void UpdateTransformToScreen()
      {
         float availableWidth = AvailableSize.Width;
         float availableHeight = AvailableSize.Height;
         // A size under 1 in either dimension keeps the previous transform.
         if (availableWidth < 1 || availableHeight < 1)
            return;

         float availableAspect = availableWidth / availableHeight;
         Size unscaledResolution = CanvasContext.Size;
         float unscaledAspect = unscaledResolution.Aspect.Ratio;

         float x = availableWidth;
         float y = availableHeight;
         // Keeps the canvas aspect and shrinks the wider side. Example: available 2000x1000
         // (aspect 2) with canvas 1920x1080 (about 1.778) gives x ≈ 2000 - 0.222*1000 ≈ 1778, a
         // margin of about 111 on each side and a scale of about 0.926 on both axes.
         if (unscaledAspect < availableAspect)
         {
            x -= (availableAspect - unscaledAspect) * availableHeight;
         }
         else
         {
            // Example: available 1920x1200 with canvas 1920x1080 gives y = 1200 - 1080 = 1080, a
            // margin of 60 top and bottom, scale (1, 1) and translate (0, 60).
            y -= availableHeight - availableWidth / unscaledAspect;
         }

         float marginX = (availableWidth - x) / 2;
         float marginY = (availableHeight - y) / 2;

         Vector scale = new(x / unscaledResolution.Width, y / unscaledResolution.Height);
         Vector translate = new(marginX, marginY);

         // An equivalent transform raises no TransformChanged.
         if (TransformToScreen.Scale.IsEquivalent(scale) &&
             TransformToScreen.Translate.IsEquivalent(translate))
            return;

         // Starting from identity means no earlier matrix state carries over before scale and
         // translate are written.
         TransformToScreenInternal.SetIdentity();
         TransformToScreenInternal.Scale = scale;
         TransformToScreenInternal.Translate = translate;

         Notifier.RaiseEvent(TransformChanged);
      }

      protected override async Task OnCaseClosed(CaseClosedMessage msg)
      {
         await base.OnCaseClosed(msg);

         // A refreshing close keeps the content. Otherwise the canvas is blanked, the list cleared
         // and the problems dropped, and an InvalidOperationException from this teardown is
         // ignored.
         if (!msg.IsRefreshing &&
             Content is { } content)
         {
            try
            {
               await content.ShowBlankCanvas();
               content.Clear();
               MediaProblems.Clear();
            }
            catch (InvalidOperationException)
            { }
         }
      }

      protected virtual void OnPaneContentLockedChanged()
      {
         // The lock flag is applied to every MediaPane among the container's panes.
         if (Content?.MediaContainer?.Panes is { } mediaPanes)
         {
            bool contentLocked = IsPaneContentLocked;
            foreach (MediaPane pane in mediaPanes.OfType<MediaPane>())
               pane.IsContentLocked = contentLocked;
         }

         // Command invalidation is not awaited; a fault is logged instead of thrown.
         ViewModelContext.CommandManager.InvalidateAll()
            .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
      }

      private void Content_DescendantMediaRecordsDeleted(object? sender, ItemsEventArgs<IMediaRecordWithFile> e)
      {
         // Only the first descendant record set backed by a deposition segment is checked. If that
         // segment is among the deleted items by equivalence, the canvas is blanked in the
         // background.
         MediaRecordSet activeRecordSet = Content?.DescendantMediaRecords
                                             .Where(r => r.MediaSourceRecord is DepositionSegment)
                                             .FirstOrDefault() ??
                                          MediaRecordSet.Empty;

         if (activeRecordSet.MediaSourceRecord is DepositionSegment dSegment &&
             e.Items.IndexOfEquivalent(dSegment) >= 0)
         {
            Content?.ShowBlankCanvas()
               .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
         }
      }

      private void HandleContentActiveRecordChanged(object? sender, ValueChangeEventArgs<MediaRecordSet> e)
      {
         OnActiveRecordChanged(e.Value);
      }

      private void HandleContentMediaStatusChanged(object? sender, ValueChangeEventArgs<MediaStatus> e)
      {
         OnMediaStatusChanged();
      }

      private void HandleDescendantCollectionChanged(object? sender, CollectionChangeEventArgs<CanvasDrawing> e)
      {
         // Descendant changes pass only their own added and removed drawings, unlike the full
         // replay in OnViewAppeared.
         OnContentChanged(e.Added, e.Removed);
      }

      private void HandleCanvasSizeChanged(object? sender, EventArgs e)
      {
         OnCanvasSizeChanged();
      }

      private void HandleContentBlankChanged(object? sender, EventArgs e)
      {
         // Blanking and unblanking change both the labels and the content flags.
         UpdateMediaLabels();
         RefreshContentInfo();
      }

      private void TimelineModel_PositionChanged(object? sender, ValueChangeEventArgs<TimeSpan> e)
      {
         OnTimelinePositionChanged(e.Value);
      }

      private void TimelineModel_ViewRangeChanged(object? sender, ValueChangeEventArgs<TimeRange> e)
      {
         OnTimelineViewChanged(e.Value);
      }

      private void HandleContentMediaRecordsChanged(object? sender, CollectionChangeEventArgs<MediaRecordSet> e)
      {
         OnMediaRecordChanged();
         UpdateMediaLabels();
      }

      private void FailedMedia_ItemsChanged(object? sender, CollectionChangeEventArgs<MediaProblemViewModel> e)
      {
         // HasMediaProblems is computed from the count, so any item change re-notifies it.
         OnPropertyChanged(nameof(HasMediaProblems));
      }
   }
}
