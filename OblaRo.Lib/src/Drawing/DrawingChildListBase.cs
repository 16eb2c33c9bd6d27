/*
 * Keeps cached views of a drawing's descendants for a child list: media drawings, media record
 * sets, annotations, annotatable drawings and media objects, plus one combined media status and a
 * proxied timeline. When the descendant collection changes, OnDescendantCollectionChanged sorts
 * the descendants by type and assigns the cached arrays. The setters for media drawings and media
 * then move event subscriptions and trigger RefreshDescendantMediaRecords and RefreshMediaStatus.
 * Child events are either re-raised as list-level events or cause a rebuild. Transition swaps one
 * child for another and holds references on the outgoing drawing until all transition tasks
 * finish.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Drawing.Animation;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ITimelineSource = OblaRo.Graphics.Animation.ITimelineSource;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;

namespace OblaRo.Drawing
{
  public abstract class DrawingChildListBase<TChild> :
    CanvasDrawing.DrawingChildListInternal<TChild>,
    ITimelineSource
    where TChild : CanvasDrawing
  {
    public event EventHandler<ValueChangeEventArgs<MediaStatus>> MediaStatusChanged;
    public event EventHandler<CollectionChangeEventArgs<MediaRecordSet>> DescendantMediaRecordsChanged;
    public event EventHandler<ItemsEventArgs<IMediaRecordWithFile>> DescendantMediaRecordsDeleted;
    public event EventHandler<CollectionChangeEventArgs<IMedia>> DescendantMediaChanged;
    public event EventHandler<TransitionEventArgs> ItemsTransitionBegin;
    public event EventHandler<TransitionEventArgs> ItemsTransitionEnd;
    public event EventHandler<ItemEventArgs<CanvasDrawing>> ItemInteractionBegin;
    public event EventHandler<ItemEventArgs<CanvasDrawing>> ItemInteractionEnd;
    public event EventHandler<ItemEventArgs<CanvasDrawing>> ItemInteractionCancel;

    /// <summary>
    /// Stays NotLoaded until RefreshMediaStatus first assigns a computed status.
    /// </summary>
    private MediaStatus _mediaStatus = MediaStatus.NotLoaded;
    /// <summary>
    /// The cached arrays start empty, not null, so the SequenceEqual checks in the setters work on
    /// the first assignment.
    /// </summary>
    private IReadOnlyArray<MediaRecordSet> _descendantMediaRecords = ReadOnlyArray<MediaRecordSet>.Empty;
    private IReadOnlyArray<MediaDrawing> _descendantMediaDrawings = ReadOnlyArray<MediaDrawing>.Empty;
    private IReadOnlyArray<Annotation> _descendantAnnotations = ReadOnlyArray<Annotation>.Empty;
    private IReadOnlyArray<AnnotatedDrawing> _annotatableDescendants = ReadOnlyArray<AnnotatedDrawing>.Empty;
    private IReadOnlyArray<IMedia> _descendantMedia = ReadOnlyArray<IMedia>.Empty;

    /// <summary>
    /// Children are indexed by Id through TryGetId.
    /// </summary>
    protected DrawingChildListBase(CanvasDrawing owner) :
      base(owner, l => new KeyedIndex<TChild, int>(TryGetId, l))
    {
      Notifier
        .SynchronizeNotificationsPermanently();
    }

    protected DrawingChildListBase() :
      base(l => new KeyedIndex<TChild, int>(TryGetId, l))
    {
      Notifier
        .SynchronizeNotificationsPermanently();
    }

    public IReadOnlyArray<MediaDrawing> DescendantMediaDrawings
    {
      get => _descendantMediaDrawings;
      protected set
      {
        var oldValue = _descendantMediaDrawings;

        // Stops here when the contents match, even if the array instance is new, so handlers are
        // not rewired and no notifications are raised.
        if (value.SequenceEqual(oldValue))
          return;

        if (!Notifier.SetProperty(ref _descendantMediaDrawings, value, out oldValue, true))
          return;

        // Handlers are removed from the old drawings before they are added to the new ones. A
        // drawing in both arrays therefore ends with one subscription.
        foreach (var od in oldValue)
          od.RecordChanged -= HandleMediaRecordChanged;

        foreach (var nd in value)
          nd.RecordChanged += HandleMediaRecordChanged;

        // Record sets come from the descendants, so they are rebuilt whenever the media drawings
        // change. The property change is reported only after this step.
        RefreshDescendantMediaRecords();

        OnPropertyChanged(nameof(DescendantMediaDrawings));
      }
    }

    public IReadOnlyArray<MediaRecordSet> DescendantMediaRecords
    {
      get => _descendantMediaRecords;
      private set
      {
        IReadOnlyArray<MediaRecordSet> oldValue;

        if (value.SequenceEqual(_descendantMediaRecords))
          return;

        if (!Notifier.SetProperty(ref _descendantMediaRecords, value, out oldValue, true))
          return;

        if (oldValue != null)
        {
          foreach (var d in oldValue)
            d.MediaSourceRecord.Deleted -= HandleMediaSourceRecordDeleted;
        }
        foreach (var d in value)
          d.MediaSourceRecord.Deleted += HandleMediaSourceRecordDeleted;

        // Listeners get the difference between the new and old arrays, not the arrays themselves.
        var changes = CollectionChanges.CreateFromDifference(value, oldValue);
        Notifier.RaiseEvent(DescendantMediaRecordsChanged, CollectionChangeEventArgs.Create(changes));
        OnPropertyChanged(nameof(DescendantMediaRecords));
      }
    }

    public IReadOnlyArray<Annotation> DescendantAnnotations
    {
      get => _descendantAnnotations;
      // Plain assignment with notification. Nothing subscribes to the annotations.
      private set => Notifier.SetProperty(ref _descendantAnnotations, value);
    }

    public IReadOnlyArray<IMedia> DescendantMedia
    {
      get => _descendantMedia;
      private set
      {
        IReadOnlyArray<IMedia> oldValue;

        if (value.SequenceEqual(_descendantMedia))
          return;

        if (!Notifier.SetProperty(ref _descendantMedia, value, out oldValue, true))
          return;

        // Status subscriptions follow the current media set, so any status change in it reaches
        // RefreshMediaStatus.
        foreach (var om in oldValue)
          om.StatusChanged -= HandleMediaStatusChanged;

        foreach (var nm in value)
          nm.StatusChanged += HandleMediaStatusChanged;

        // Runs after _descendantMedia is assigned, because the status combines the statuses in
        // DescendantMedia.
        RefreshMediaStatus();

        var changes = CollectionChanges.CreateFromDifference(value, oldValue);
        Notifier.RaiseEvent(DescendantMediaChanged, CollectionChangeEventArgs.Create(changes));
        OnPropertyChanged(nameof(DescendantMedia));
      }
    }

    public IReadOnlyArray<AnnotatedDrawing> AnnotatableDescendants
    {
      get => _annotatableDescendants;
      private set => Notifier.SetProperty(ref _annotatableDescendants, value);
    }

    public MediaStatus MediaStatus
    {
      get => _mediaStatus;
      private set
      {
        MediaStatus oldValue;

        // MediaStatusChanged is raised only when the status actually changes, and it carries both
        // the old and new values.
        if (!Notifier.SetProperty(ref _mediaStatus, value, out oldValue, true))
          return;

        Notifier.RaiseEvent(MediaStatusChanged, new ValueChangeEventArgs<MediaStatus>(oldValue, value));
        OnPropertyChanged(nameof(MediaStatus));
      }
    }

    /// <summary>
    /// Timeline always returns this same proxy object. RefreshMediaStatus only swaps its Source, so
    /// holders of Timeline keep a valid reference.
    /// </summary>
    protected TimelineProxy TimelineProxy { get; } = new TimelineProxy();

    public virtual ITimeline Timeline => TimelineProxy;

    public void Refresh()
    {
      RebuildDescendants(ReadOnly);
    }

    public void Remove(int id)
    {
      // Wraps the single id in a one-element array.
      RemoveRange(ReadOnlyArray.AsReadOnlyArrayOf(id));
    }

    public void RemoveRange(IReadOnlyArray<int> ids)
    {
      // Filters the children, so ids that match no child are ignored and each matching child is
      // taken once. Each child costs one Contains call on ids.
      var arr = ReadOnlyArray.ToReadOnly(this.Where(a => ids.Contains(a.Id)));
      base.RemoveRange(arr);
    }

    public override string ToString() =>
      this.ToDiagnostic($"C={Count}; P={Owner}");

    /// <summary>
    /// Considers only children with CanUserArrange. If there are none, it returns false with both
    /// bounds 0. For ZIndex values 3, 7 and 5 it gives min 3 and max 7.
    /// </summary>
    public bool TryGetArrangedZIndexRange(out int min, out int max)
    {
      var range = ReadOnlyArray.ToReadOnly(this.Where(c => c.CanUserArrange));
      if (range.Count == 0)
      {
        min = max = 0;
        return false;
      }
      min = range.Min(r => r.ZIndex);
      max = range.Max(r => r.ZIndex);
      return true;
    }

    public async Task<CanvasChange> Transition(TChild from, TChild to,
      Effects.Transition transition, CancellationToken token = default)
    {
      // If both drawings are null or they are the same drawing, it returns None and raises no
      // events.
      if ((from == null && to == null) || from == to)
        return CanvasChange.None;

      // Holds references on from and all its descendants. The DeferredAction releases them when
      // the using block exits, including on cancellation or a faulted task.
      var disposable = new List<IDisposable>();
      if (from != null)
      {
        disposable.AddRange(from.Descendants.SelectToArray(d => d.HoldReference()));
        disposable.Add(from.HoldReference());
      }

      // Captured before the list changes, so the CanvasChange records the children from had at
      // that point.
      var fromState = from != null ? DrawingState.Create(from) : null;

      using (new DeferredAction(() => disposable.DisposeEach()))
      {
        // Cancellation is checked only here. After this point the token reaches handlers only
        // through the event args.
        token.ThrowIfCancellationRequested();
        var args = new TransitionEventArgs(transition, from, to, token);

        // The begin event is raised before the list changes, and its task is awaited only after
        // the replacement. Handlers can therefore run alongside the swap.
        var t = Notifier.RaiseEvent(ItemsTransitionBegin, args);

        // ReplaceFirst keeps the position of from when it succeeds. Otherwise to is appended and
        // from removed. A null to with a non-null from only removes from.
        if (from == null || to == null || !ReplaceFirst(from, to))
        {
          if (to != null)
            Add(to);
          if (from != null)
            Remove(from);
        }

        await t;
        // Waits for any tasks the handlers added to args.TransitionTasks.
        await Task.WhenAll(args.TransitionTasks);
        // The end event is not awaited. Its faults are logged, and the method returns without
        // waiting for end handlers.
        Notifier.RaiseEvent(ItemsTransitionEnd, args, true).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
      }

      // By this point from should be detached. If it still has a parent, this is logged as an
      // error.
      Guard.IsNull(from?.Parent, "fromParent", LogLevel.Error);
      return CanvasChange.Create(to, from, fromState, this, transition);
    }

    /// <summary>
    /// Keeps descendants that are still under Owner (all of them when Owner is null) and that are
    /// not being removed. It takes their Media and drops nulls.
    /// </summary>
    protected void RebuildDescendantMedia(IReadOnlyArray<CanvasDrawing> descendants)
    {
      Guard.DoesNotContainNull(descendants, nameof(descendants));

      var p = Owner;
      DescendantMedia = ReadOnlyArray.ToReadOnly(descendants
        .Where(d => (p == null || d.HasAncestor(p)) && !d.IsRemovingSelfOrAncestor())
        .Select(m => m.Media)
        .WhereNotNull());
    }

    protected void RefreshMediaStatus()
    {
      // The value is discarded, so only the getter's side effects matter here.
      _ = Descendants;
      var ts = FindTimelineSource();
      var t = ts?.Timeline;
      var tp = TimelineProxy.Source;
      // The proxy is reassigned only when the found timeline differs. A missing timeline becomes
      // Timeline.Empty, so Source is never set to null.
      if (t != tp)
        TimelineProxy.Source = t ?? Animation.Timeline.Empty;

      // The status of the timeline source's media wins when that source is a media drawing with
      // media. Otherwise the statuses of all descendant media are combined.
      MediaStatus = (ts as MediaDrawing)?.Media?.Status ??
        DescendantMedia.Select(m => m.Status).Aggregate();
    }

    private void RefreshDescendantMediaRecords()
    {
      var p = Owner;
      // Uses the same ancestry and removal filter as RebuildDescendantMedia, applied to
      // descendants that carry record sets.
      DescendantMediaRecords = ReadOnlyArray.ToReadOnly(Descendants.OfType<IMediaRecordDrawing>()
        .Where(d => (p == null || d.HasAncestor(p)) && !d.IsRemovingSelfOrAncestor())
        .Select(m => m.RecordSet));
    }

    protected virtual ITimelineSource FindTimelineSource()
    {
      // Walks the children from last to first, so a later child's timeline source wins over an
      // earlier one.
      foreach (var d in ReadOnly.Reverse())
      {
        d.FindSourceTimeline(out ITimelineSource tc);
        if (tc != null)
          return tc;
      }

      return null;
    }

    protected override void OnEndChangingOverride(ICollectionChanges<TChild> changes)
    {
      base.OnEndChangingOverride(changes);
      Guard.DoesNotContainNull(changes.Added, nameof(changes.Added));
      Guard.DoesNotContainNull(changes.Removed, nameof(changes.Removed));

      // Every added child forwards its interaction events. Only AnnotatedDrawing children also
      // trigger media rebuilds.
      foreach (var d in changes.Added)
      {
        if (d is AnnotatedDrawing anc)
        {
          anc.MediaChanged += HandleItemMediaChanged;
          anc.DescendantMediaChanged += HandleItemDescendantMediaChanged;
        }

        d.InteractionBegin += HandleItemInteractionBegin;
        d.InteractionEnd += HandleItemInteractionEnd;
        d.InteractionCancel += HandleInteractionCancel;
      }

      // Mirrors the subscriptions above, so removed children stop driving this list's events.
      foreach (var d in changes.Removed)
      {
        if (d is AnnotatedDrawing anc)
        {
          anc.MediaChanged -= HandleItemMediaChanged;
          anc.DescendantMediaChanged -= HandleItemDescendantMediaChanged;
        }
        d.InteractionBegin -= HandleItemInteractionBegin;
        d.InteractionEnd -= HandleItemInteractionEnd;
        d.InteractionCancel -= HandleInteractionCancel;
      }
    }

    protected override void OnDescendantCollectionChanged(ICollectionChanges<CanvasDrawing> changes)
    {
      base.OnDescendantCollectionChanged(changes);
      var descendants = Descendants;
      Guard.DoesNotContainNull(descendants, nameof(descendants));

      var mc = new List<MediaDrawing>();
      var ac = new List<Annotation>();
      var ec = new List<AnnotatedDrawing>();
      // A single pass over the descendants. One drawing can land in more than one list, for
      // example when it is both a MediaDrawing and an AnnotatedDrawing.
      foreach (var d in descendants)
      {
        if (d is MediaDrawing m)
          mc.Add(m);
        if (d is Annotation a)
          ac.Add(a);
        // Annotated drawings count as annotatable only when CanHaveChildAnnotations is true.
        if (d is AnnotatedDrawing un && un.CanHaveChildAnnotations)
          ec.Add(un);
      }

      DescendantAnnotations = ac.AsReadOnlyArray();
      // This assignment triggers the record-set refresh through its setter before the media is
      // rebuilt.
      DescendantMediaDrawings = mc.AsReadOnlyArray();
      AnnotatableDescendants = ec.AsReadOnlyArray();
      RebuildDescendantMedia(descendants);
    }

    private void HandleMediaSourceRecordDeleted(object sender, EventArgs e)
    {
      var r = sender as IMediaSourceRecord;
      // Only IMediaSourceRecord senders are forwarded, each as a one-item array. The event is
      // invoked directly rather than through Notifier.
      if (r != null)
        DescendantMediaRecordsDeleted?.Invoke(this,
          new ItemsEventArgs<IMediaRecordWithFile>(
            ReadOnlyArray.AsReadOnlyArrayOf(r)));
    }

    private void HandleItemDescendantMediaChanged(object sender, EventArgs e)
    {
      // Rebuilds all descendant media from scratch rather than applying the single change.
      RebuildDescendantMedia(Descendants);
    }

    private void HandleItemMediaChanged(object sender, EventArgs e)
    {
      RebuildDescendantMedia(Descendants);
    }

    private void HandleMediaStatusChanged(object sender, ValueChangeEventArgs<MediaStatus> e)
    {
      RefreshMediaStatus();
    }

    private void HandleItemInteractionBegin(object sender, EventArgs e)
    {
      // The sender is cast directly, so a sender that is not a CanvasDrawing throws.
      Notifier.RaiseEvent(ItemInteractionBegin, ItemEventArgs.Create((CanvasDrawing)sender));
    }

    private void HandleItemInteractionEnd(object sender, EventArgs e)
    {
      Notifier.RaiseEvent(ItemInteractionEnd, ItemEventArgs.Create((CanvasDrawing)sender));
    }

    private void HandleInteractionCancel(object sender, EventArgs e)
    {
      Notifier.RaiseEvent(ItemInteractionCancel, ItemEventArgs.Create((CanvasDrawing)sender));
    }

    private void HandleMediaRecordChanged(object sender, EventArgs e)
    {
      RefreshDescendantMediaRecords();
    }

    private static bool TryGetId(CanvasDrawing d, out int id)
    {
      // A null drawing yields id 0 and false.
      id = d?.Id ?? 0;
      return d != null;
    }
  }
}
