/*
 * Drives vertical scrolling through sibling media pages inside a MediaPaneContainer, showing the
 * active page next to previous and next panes laid out with ScrollingLayout. Begin records the
 * container's panes and their layouts. Each Scroll shifts the active pane's normalized range,
 * reuses or creates the neighbouring panes, and starts background loads of their media tied to
 * cancellable tokens. The sibling pane and token fields carry over between Scroll calls. OnEnd
 * makes the pane with the largest range in view active and builds one combined change from that
 * pane set and the Begin snapshot, while OnCancel reapplies the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Drawing;

public class PaneScrollInteraction : Interaction<CanvasDrawing>
{
    private Canvas? Canvas { get; set; } = null!;
    private MediaPaneContainer? PaneContainer { get; set; } = null!;
    private IReadOnlyArray<MediaPane>? InitialPanes { get; set; } = null!;
    private IReadOnlyArray<IDataObject>? InitialPaneLayouts { get; set; } = null!;
    private ExecutionToken? _loadPreviousToken;
    private ExecutionToken? _loadNextToken;
    private MediaPane? _previousPane;
    private MediaPane? _nextPane;

    public override void Begin(CanvasDrawing pane, ICanvasContext? canvasContext, Action<bool>? endedCallback)
    {
        // Begin must run before Scroll or OnEnd, which read these fields. A pane whose parent is
        // not a MediaPaneContainer leaves PaneContainer null and the pane snapshot empty.
        PaneContainer = pane.Parent as MediaPaneContainer;
        PaneContainer.IsNotNull();
        InitialPanes = PaneContainer?.Children.ReadOnly.ToReadOnlyWhereOfType<MediaPane>() ?? ReadOnlyArray<MediaPane>.Empty;
        // Layouts are stored in pane order so that later code can pair them by index. Any layout
        // that converts to null is dropped, which makes the counts differ; OnEnd then treats that
        // as unexpected and OnCancel restores nothing.
        InitialPaneLayouts = InitialPanes.SelectToReadOnlyWhereNotNull(p => p.Layout.ToDataObject());
        Canvas = pane.Canvas;
        base.Begin(pane, canvasContext, endedCallback);
    }

    /// <summary>
    /// Returns true only when the active pane's range actually changed. The delta is converted to
    /// pane-height units, so a delta of half the pane height shifts the range by 0.5.
    /// </summary>
    public bool Scroll(ref Vector delta, bool stopAtPaneBoundary = false)
    {
        var pane = PaneContainer?.ActivePane;
        var media = (pane?.ActiveMedia as ImageDrawing)?.RecordSet.MediaSourceRecord;
        var canvas = pane?.Canvas;
        var ctx = canvas?.CanvasContext;
        // Scrolling only applies when the active media is an ImageDrawing with a source record and
        // the pane sits on a canvas that has a context.
        if (delta.IsEquivalentToZeroVector() || ctx is null || canvas is null || media is null)
        {
            return false;
        }
        // If the layout isn't a scroll layout, turn this into a scrolling layout
        var layout = pane!.Layout as ScrollingLayout ?? new();
        // The gap between images, normalized to the pane's height
        var paneHeight = pane.Transforms.LayoutSize.Height;
        // For example, a gap of 20 in a 400-high pane gives 0.05.
        var gapFactor = ctx.Settings.ScrollingPageGap / paneHeight;
        var evenDelta = delta.Y / paneHeight;
        var pageRange = layout.NormalizedRange + evenDelta;
        var hasPrev = false;
        var hasNext = false;
        var deltaingUp = delta.Y < 0;
        var deltaingDown = delta.Y > 0;
        // begun is true when either edge of the current range sits exactly at 0, and it turns off
        // the boundary snap below.
        var begun = layout.NormalizedRange.Begin == 0 || layout.NormalizedRange.End == 0;
        var scrollingArrived = deltaingDown && pageRange.Begin > 0 && layout.NormalizedRange.Begin <= 0;
        // With stopAtPaneBoundary, a move that would carry the start past 0 while scrolling down,
        // or the end below 1 while scrolling up from at or above those edges, snaps the range to
        // 0..1 instead.
        if (stopAtPaneBoundary &&
            !begun &&
            (
                (scrollingArrived ||
                 (deltaingUp && pageRange.End < 1 && layout.NormalizedRange.End >= 1))))
        {
            pageRange = new(0, 1);
        }
        // Neighbours exist only when the media's parent has more than one child; the media's
        // position among those children decides which sides have one.
        if (media.Parent is not null && media.Parent.ChildCount > 1)
        {
            var siblingIndex = media.Parent.Children.ReadOnly.IndexOfEquivalent(media);
            hasPrev = siblingIndex > 0;
            hasNext = siblingIndex < media.Parent.ChildCount - 1;
        }
        // When the side being exposed has no sibling, the range is shifted to begin at 0. For
        // example, 0.2..1.2 with no previous page becomes 0..1, and -0.3..0.7 with no next page
        // also becomes 0..1.
        if (((pageRange.Begin > 0 && !hasPrev) || (pageRange.End < 1 && !hasNext)))
        {
            pageRange -= pageRange.Begin;
        }
        // The range is kept within one gap of being fully off-screen, keeping its length. An end
        // below -gap pins the end at -gap, and a begin above 1+gap pins the begin there.
        if (pageRange.End < -gapFactor)
        {
            pageRange = new(-gapFactor - pageRange.Length, -gapFactor);
        }
        if (pageRange.Begin > 1 + gapFactor)
        {
            pageRange = new(1 + gapFactor, 1 + gapFactor + pageRange.Length);
        }
        // When the range is unchanged, nothing is applied and no sibling work is done.
        if (pageRange.IsEquivalent(layout.NormalizedRange))
        {
            return false;
        }
        layout.NormalizedRange = pageRange;
        // Assigning Layout back installs a new ScrollingLayout when the pane had a different
        // layout type.
        pane.Layout = layout;
        // A sibling is placed only when its side has one and the page has clearly moved away from
        // that edge.
        var hasPrevPanRoom = hasPrev && pageRange.Begin.IsGreaterThanAndNotEquivalent(0);
        var hasNextPanRoom = hasNext && pageRange.End.IsLessThanAndNotEquivalent(1);
        if (hasPrevPanRoom)
        {
            // The previous page ends one gap before the current begin. For example, range 0.3..1.3
            // with gap 0.05 gives -0.75..0.25.
            var panToPreviousStart = pageRange.Begin - gapFactor - pageRange.Length;
            var panToPreviousRange = new Range(panToPreviousStart, panToPreviousStart + pageRange.Length);
            if (TryGetSiblingPane(-1, ref _previousPane, ref _loadPreviousToken, out var siblingLayout))
            {
                siblingLayout!.NormalizedRange = panToPreviousRange;
            }
            else
            {
                hasPrevPanRoom = false;
            }
        }
        if (hasNextPanRoom)
        {
            // The next page starts one gap after the current end. For example, range -0.4..0.6
            // with gap 0.05 gives 0.65..1.65.
            var panToNextStart = pageRange.End + gapFactor;
            var panToNextRange = new Range(panToNextStart, panToNextStart + pageRange.Length);
            if (TryGetSiblingPane(1, ref _nextPane, ref _loadNextToken, out var siblingLayout))
            {
                siblingLayout!.NormalizedRange = panToNextRange;
            }
            else
            {
                hasNextPanRoom = false;
            }
        }
        // A side without room drops its sibling pane and cancels any pending load for it.
        if (!hasPrevPanRoom)
        {
            UnloadSibling(ref _previousPane, ref _loadPreviousToken);
        }
        if (!hasNextPanRoom)
        {
            UnloadSibling(ref _nextPane, ref _loadNextToken);
        }
        // Every other active pane in the media container is removed, leaving at most the current
        // pane and its two siblings.
        foreach (var activePane in canvas.MediaContainer!.ActivePanes)
        {
            if (activePane != pane && activePane != _previousPane && activePane != _nextPane)
            {
                canvas.MediaContainer.Panes.Remove(activePane);
            }
        }
        return true;
    }

    protected override CanvasChange? OnEnd()
    {
        var canvas = Canvas;
        var paneContainer = PaneContainer;
        if (paneContainer is null)
        {
            return CanvasChange.None;
        }
        var visiblePane = paneContainer.ActivePane;
        // Among the current, previous and next panes, the one with the largest RangeInView becomes
        // active. Ties keep the earlier candidate because the comparison is strict.
        var maxRangeInView = (visiblePane.Layout as ScrollingLayout)?.RangeInView ?? 0;
        var prevPage = _previousPane;
        if (prevPage?.Layout is ScrollingLayout prevScrollLayout && prevScrollLayout.RangeInView > maxRangeInView)
        {
            maxRangeInView = prevScrollLayout.RangeInView;
            visiblePane = prevPage;
        }
        var nextPage = _nextPane;
        if (nextPage?.Layout is ScrollingLayout nextScrollLayout && nextScrollLayout.RangeInView > maxRangeInView)
        {
            visiblePane = nextPage;
        }
        canvas?.MediaContainer?.TrySetActivePane(visiblePane);
        if (visiblePane.Layout is ScrollingLayout visibleScrollLayout)
        {
            // A winning pane that is not in view is removed from the canvas. One that is in view
            // with no siblings left gets a new ScrollingLayout.
            if (!visibleScrollLayout.IsInView)
            {
                canvas?.Children.Remove(visiblePane);
            }
            else if (_previousPane is null && _nextPane is null)
            {
                visiblePane.Layout = new ScrollingLayout();
            }
        }
        var initialPanes = InitialPanes;
        var initialLayouts = InitialPaneLayouts;
        if (initialPanes is null || initialLayouts is null)
        {
            return CanvasChange.None;
        }
        // The two Begin snapshots must line up one-to-one for the index lookups below.
        if (initialPanes.Count != initialLayouts.Count)
        {
            Guard.ThrowUnexpected();
        }
        var finalPanes = paneContainer.Children.ReadOnly;
        // Panes are compared as sets. Added panes are new since Begin, removed panes are gone, and
        // panes present in both get a layout change back to their Begin layout.
        var addedPanes = finalPanes.OfType<MediaPane>().Except(initialPanes).ToReadOnly();
        var removedPanes = initialPanes.Except(finalPanes.OfType<MediaPane>()).ToReadOnly();
        var moreChildrenPanes = finalPanes.OfType<MediaPane>().Except(addedPanes).ToReadOnly();
        var changes = new List<CanvasChange>();
        foreach (var pane in moreChildrenPanes)
        {
            var index = initialPanes.IndexOf(pane);
            if (index < 0)
            {
                Guard.ThrowUnexpected();
            }
            changes.Add(CanvasChange.CreateLayoutChange(pane, initialLayouts[index]));
        }
        changes.Add(CanvasChange.Create(addedPanes, removedPanes, paneContainer));
        // The snapshots are cleared, so a later OnCancel finds nothing to restore.
        Canvas = null;
        InitialPanes = null;
        InitialPaneLayouts = null;
        return CanvasChange.Create(changes, false);
    }

    /// <summary>
    /// Returns true when a sibling on the given side is already known, can be found among the
    /// active panes by display order, or is already loading. Otherwise it inserts a new empty pane
    /// next to the active one and starts loading its media in the background.
    /// </summary>
    private bool TryGetSiblingPane(int siblingOffset, ref MediaPane? siblingPane, ref ExecutionToken? siblingLoadToken, out ScrollingLayout? layout)
    {
        siblingOffset.IsNonZero();
        layout = null;
        var visiblePane = PaneContainer?.ActivePane;
        var media = visiblePane?.ActiveMedia?.RecordSet.MediaSourceRecord;
        var parent = media?.Parent;
        var canvas = visiblePane?.Canvas;
        var ctx = canvas?.CanvasContext;
        if (ctx is null || parent is null)
        {
            return false;
        }
        // Check for an initialized sibling pane first
        layout = siblingPane?.Layout as ScrollingLayout;
        // Fallback others already in in canvas that may not be initialized yet
        if (layout is null)
        {
            // A candidate matches when its media's display order equals the active media's order
            // plus the offset. For example, order 4 with offset -1 looks for order 3.
            siblingPane = canvas!.MediaContainer!.ActivePanes.FirstOrDefault(r => r.ActiveMedia?.RecordSet.MediaSourceRecord is IChildMediaRecord p && r.Layout is ScrollingLayout && p.DisplayOrder == media!.DisplayOrder + siblingOffset);
            layout = siblingPane?.Layout as ScrollingLayout;
        }
        // Is already loaded?
        if (siblingLoadToken is not null || layout is not null)
        {
            return true;
        }
        // Start loading the sibling
        siblingLoadToken = ctx.ShowContentOp.CreateToken(false);
        layout = new ScrollingLayout();
        siblingPane = new MediaPane()
        {
            Layout = layout
        };
        // Adding sibling can affect the active pane index,
        // so keep track of it
        var canvasIndex = canvas!.MediaContainer!.Panes.IndexOf(visiblePane!) + siblingOffset + (siblingOffset < 0 ? 1 : 0);
        canvas.MediaContainer.Panes.Insert(canvasIndex, siblingPane);
        // The load is not awaited, so Scroll returns at once; UnloadSibling reaches the load
        // through the token to cancel it.
        LoadSiblingMedia(siblingOffset, siblingPane, siblingLoadToken.CancellationToken).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        return true;
    }

    /// <summary>
    /// Finds the sibling record at the active media's child index plus the offset, builds its
    /// drawings, aligns them to the visible pane and adds them unless cancelled. It returns without
    /// doing anything when the pane already has media, context or parent is missing, the case can't
    /// be held, or no sibling exists at that index.
    /// </summary>
    private async Task LoadSiblingMedia(int siblingOffset, MediaPane paneToLoad, CancellationToken token)
    {
        siblingOffset.IsNonZero();
        paneToLoad.IsNotNull();
        if (paneToLoad.ActiveMedia is not null)
        {
            return;
        }
        var visiblePane = PaneContainer?.ActivePane;
        var media = visiblePane?.ActiveMedia?.RecordSet.MediaSourceRecord;
        var parent = media?.Parent;
        var canvas = visiblePane?.Canvas;
        var ctx = canvas?.CanvasContext ?? CanvasContext;
        if (ctx is null || parent is null)
        {
            return;
        }
        if (!ctx.Case.TryHold(out var caseContext))
        {
            return;
        }
        using var heldCase = caseContext;
        IChildRecord? sibling;
        // The repository is open only while the sibling record is looked up, while the case stays
        // held for the rest of the load.
        using (var repoCtx = await heldCase.Repository.OpenRead())
        {
            var childIndex = await media!.GetChildIndex(repoCtx);
            sibling = await parent.GetChildAt(childIndex + siblingOffset, repoCtx);
        }
        if (sibling is null)
        {
            return;
        }
        var siblingContent = await ctx.MediaProvider.GetMediaDrawings(sibling.AsReadOnlyArrayOf(), true, ctx, token);
        try
        {
            foreach (var content in siblingContent)
            {
                // The previous page is aligned by its bottom side and the next page by its top
                // side.
                visiblePane!.CopyMediaLayoutTo(content, siblingOffset < 0 ? Side.Bottom : Side.Top);
            }
            // Cancellation is checked only after the drawings are built, and cancelled content is
            // never added.
            if (!token.IsCancellationRequested)
            {
                paneToLoad.Children.AddRange(siblingContent.ReadOnly);
            }
        }
        finally
        {
            // The local list is cleared whether or not its drawings were added to the pane.
            siblingContent.Clear();
        }
    }

    /// <summary>
    /// Cancels any pending load, removes the pane from the canvas and sets both references to null,
    /// so TryGetSiblingPane starts over on the next call.
    /// </summary>
    private void UnloadSibling(ref MediaPane? siblingPane, ref ExecutionToken? siblingLoadToken)
    {
        siblingLoadToken?.TryCancel();
        siblingLoadToken = null;
        if (siblingPane != null)
        {
            Canvas?.Children.Remove(siblingPane);
            siblingPane = null;
        }
    }

    /// <summary>
    /// Reapplies each Begin layout by index and then restores the Begin pane set. Missing or
    /// mismatched snapshots skip the restore entirely.
    /// </summary>
    protected override void OnCancel()
    {
        var initialPanes = InitialPanes;
        var initialLayouts = InitialPaneLayouts;
        if (initialPanes is null || initialLayouts is null || initialPanes.Count != initialLayouts.Count)
        {
            return;
        }
        for (var i = 0; i < initialPanes.Count; i++)
        {
            var pane = initialPanes[i];
            DrawingChange.ApplyLayout(initialLayouts[i], pane);
        }
        PaneContainer?.Children.SetItems(initialPanes);
    }
}
