/*
 * Child list that keeps its panes consistent with one layout rule. With no panes, a blank pane is
 * added. If any pane is split, non-split panes are dropped, every split pane takes the last split
 * orientation, and a lone split pane gets a blank partner. Otherwise, if any pane scrolls,
 * non-scrolling panes are dropped; if none does, only the highest-Id pane stays. ResetPanes
 * applies the rule to a replacement set and returns a CanvasChange. OnBeginChangingOverride
 * applies it to every pending edit and spreads any lock to all panes. ShowMediaPanes either
 * transitions from the active pane into a single new one, when CanKeepExistingPanes allows, or
 * resets all panes, then shows the canvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Data;

namespace OblaRo.Drawing
{
    public class MediaPaneList : DrawingChildList
    {
        public MediaPaneList(MediaPaneContainer owner) : base(owner)
        {
            // Starting from an empty set, RebuildLayout adds one blank scrolling pane.
            ResetPanes(ReadOnlyArray<MediaPane>.Empty);
        }

        #region Public Methods

        public new Task<CanvasChange> Transition(MediaPane from, MediaPane to, Effects.Transition transition, CancellationToken token = default(CancellationToken))
        {
            return base.Transition(from, to, transition, token);
        }

        /// <summary>
        /// Returns true only when the canvas is not hidden, no old or new pane is locked, there is
        /// an active pane, this list has more than one item, exactly one new pane is given, the
        /// active pane does not scroll, and the remaining old panes plus the new one hold at most
        /// one audiovisual media.
        /// </summary>
        public bool CanKeepExistingPanes(IReadOnlyArray<MediaPane> panes)
        {
            var container = Owner;
            var oldPane = container?.Owner.ActivePane;
            var oldPanes= container?.Owner.ActivePanes ?? ReadOnlyArray<MediaPane>.Empty;
            
            if (container?.Canvas?.IsVisible == false)
            {
                return false;
            }

            var locked = HasAnyLockedContent(panes);
            var oldLocked = HasAnyLockedContent(oldPanes);
            if (oldLocked || locked)
            {
                return false;
            }

            if (oldPane == null || Count <= 1 || panes.Count != 1)
            {
                return false;
            }

            if (oldPane.Layout is ScrollingLayout)
            {
                return false;
            }

            var oldOtherPanes = oldPanes;
            if (oldPane != null)
            {
                // The old panes other than the active one, which are the ones that would stay
                // beside the incoming pane.
                oldOtherPanes = oldOtherPanes.Except(oldPane.Yield()).ToReadOnly();
            }

            var fromMedia = oldOtherPanes.Select(p => p?.ActiveMedia?.RecordSet.MediaRecord).WhereNotNull().ToReadOnly();
            var toMedia = panes.Select(p => p?.ActiveMedia?.RecordSet.MediaRecord).WhereNotNull().ToReadOnly();

            // Example: one remaining old pane with audiovisual media and a new audiovisual pane
            // give 1 + 1 = 2, so the panes are not kept.
            var numFromAV = fromMedia.Count(r => r.FindL1Media() is Audiovisual);
            var numToAV = toMedia.Count(r => r.FindL1Media() is Audiovisual);
            if (numFromAV + numToAV > 1)
            {
                return false;
            }

            return true;
        }

        public async Task<CanvasChange> ShowMediaPanes(IReadOnlyArray<MediaPane> panes, bool keepExistingPanesIfPossible = false)
        {
            var canvas = Owner.Canvas;
            if (keepExistingPanesIfPossible && CanKeepExistingPanes(panes))
            {
                var from = Owner.Owner.ActivePane;
                // Exactly one pane is required here, matching the check in CanKeepExistingPanes.
                Guard.IsCountBetween(1, 1, panes);
                var to = panes[0];

                var oldMedia = to.ActiveMedia;
                if (oldMedia != null)
                {
                    // The incoming pane's media drops its ParentLayout before the pane takes over
                    // the outgoing layout.
                    oldMedia.ParentLayout = null;
                }

                var oldLayout = from.Layout;
                // The incoming pane gets a clone of the outgoing pane's layout unless the two are
                // already equivalent, so it lays out like the pane it replaces.
                if (oldLayout?.IsEquivalent(to.Layout) != true)
                {
                    to.Layout = oldLayout.Clone(true);
                }

                if (canvas?.IsVisible == false)
                {
                    canvas.IsVisible = true;
                }
                
                // Transition with no effect; its CanvasChange is the result.
                return await Transition(from, to, null);
            }


            var canvasChange = ResetPanes(panes);
            if (canvas?.IsVisible == false)
            {
                canvas.IsVisible = true;
            }
            
            return canvasChange;
        }

        public new CanvasChange ResetPanes(IReadOnlyArray<MediaPane> panes)
        {
            using (TimedLocker.Lock(SyncRoot, true))
            {
                // For split panes this also rewrites layouts in place and returns those layout
                // changes.
                var change = RebuildLayout(panes, out var addPanes, out var removePanes);

                IEnumerable<CanvasDrawing> rebuilt = panes;
                if (removePanes.Count > 0)
                {
                    // The rebuilt set is the given panes minus removals plus any blank partner or
                    // placeholder pane.
                    rebuilt = rebuilt.Where(r => !removePanes.Contains(r));
                }

                if (addPanes.Count > 0)
                {
                    rebuilt = rebuilt.Concat(addPanes);
                }
                
                // Items that are neither panes nor overlay containers are kept after the panes;
                // existing overlay containers are left out of the new set.
                var otherStuffNotPane = ReadOnly.Where(i => !i.IsOfAnyType<MediaPane, OverlayContainer>());
                var allItems = rebuilt.Concat(otherStuffNotPane).ToReadOnly();
                // Never empty, because RebuildLayout adds a pane when none are given.
                Guard.IsCountBetween(1, int.MaxValue, allItems);

                // The first set holds rebuilt panes not currently listed, the second current panes
                // missing from the rebuilt set; both are merged with the layout changes.
                var removed = rebuilt.Except(ReadOnly.OfType<MediaPane>()).ToReadOnly();
                var added = ReadOnly.OfType<MediaPane>().Except(rebuilt).ToReadOnly();
                change = CanvasChange.Create(change, CanvasChange.Create(removed, added, Owner));

                SetItems(allItems);
                return change;
            }
        }

        protected sealed override void OnBeginChangingOverride(ICollectionBuilder<CanvasDrawing> items)
        {
            base.OnBeginChangingOverride(items);

            // Panes are ordered by range before rebuilding, so the last split orientation and the
            // assigned indices follow screen order.
            var allPanes = GetOrderedPanes(items.ToReadOnly()).ToReadOnly();
            RebuildLayout(allPanes, out var add, out var remove);

            // A single locked pane locks every pane; with none locked, every pane is unlocked.
            var hasLocked = HasAnyLockedContent(allPanes);
            foreach (var pane in allPanes)
            {
                pane.IsContentLocked = hasLocked;
            }

            foreach (var pane in remove)
            {
                items.Remove(pane);
            }

            foreach (var pane in add)
            {
                items.Add(pane);
            }
        }

        private CanvasChange RebuildLayout(IReadOnlyArray<MediaPane> panes, out IReadOnlyArray<MediaPane> addPanes, out IReadOnlyArray<MediaPane> removePanes)
        {
            addPanes = ReadOnlyArray<MediaPane>.Empty;
            removePanes = ReadOnlyArray<MediaPane>.Empty;

            // Checks run in order: empty, then split (which outranks scrolling), then scrolling,
            // then the single-pane fallback.
            if (panes.Count == 0)
            {
                addPanes = new MediaPane().AsReadOnlyArrayOf();
                return CanvasChange.None;
            }

            if (panes.Any(r => r.Layout is SplitLayout))
            {
                return RebuildSplitLayout(panes, out addPanes, out removePanes);
            }

            if (panes.Any(r => r.Layout is ScrollingLayout))
            {
                // Every scrolling pane stays; all others are removed.
                removePanes = panes.Where(r => r.Layout is not ScrollingLayout).ToReadOnly();
                return CanvasChange.None;
            }

            // Keeps only the highest-Id pane, e.g. Ids 2, 5 and 9 keep 9 and remove 5 and 2.
            removePanes = panes.OrderByDescending(r => r.Id).Skip(1).ToReadOnly();
            return CanvasChange.None;
        }

        private CanvasChange RebuildSplitLayout(IReadOnlyArray<MediaPane> panes, out IReadOnlyArray<MediaPane> addPanes, out IReadOnlyArray<MediaPane> removePanes)
        {
            addPanes = ReadOnlyArray<MediaPane>.Empty;
            removePanes = ReadOnlyArray<MediaPane>.Empty;
            List<CanvasChange> layoutChanges = new List<CanvasChange>();

            // The last split pane's orientation wins; with [Vertical, Horizontal] the first pane
            // gets a new Horizontal layout and a layout change holding its old data.
            var orientation = panes.Select(r => r.Layout).OfType<SplitLayout>().LastOrDefault()?.Orientation;
            if (orientation == null)
            {
                return CanvasChange.None;
            }

            List<MediaPane> remove = new List<MediaPane>();
            List<SplitLayout> split = new List<SplitLayout>();
            foreach (var pane in panes)
            {
                if (!(pane.Layout is SplitLayout sp))
                {
                    remove.Add(pane);
                    continue;
                }

                if (sp.Orientation != orientation)
                {
                    var old = pane.Layout.ToDataObject();
                    // Index and gap start at zero and are reassigned in the loop below.
                    sp = SplitLayout.Create(orientation.Value, 0, 0);
                    pane.Layout = sp;
                    layoutChanges.Add(CanvasChange.CreateLayoutChange(pane, old));
                }
                
                split.Add(sp);
            }

            removePanes = remove.AsReadOnlyArray();

            // A lone split pane gets a blank partner, e.g. it becomes Index 0 of Count 2 and the
            // new pane Index 1.
            if (split.Count == 1)
            {
                var layout = SplitLayout.Create(orientation.Value, 0, 0);
                var add = new MediaPane() { Layout = layout };
                addPanes = add.AsReadOnlyArrayOf();
                split.Add(layout);
            }

            int num = 0;
            // The gap comes from the canvas settings, not the splitScreenGap given to
            // MediaPane.Create.
            float gap = Owner.CanvasContext.Settings.SplitScreenGap;
            // Notifications on each layout are suspended while Index, Count and GapSize are set
            // together.
            using (split.BeginNotifySuspensionScopeOnEach())
            {
                foreach (var layout in split)
                {
                    layout.Index = num;
                    layout.Count = split.Count;
                    layout.GapSize = gap;
                    num++;
                }
            }

            return CanvasChange.Create(layoutChanges);
        }

        private static IOrderedEnumerable<MediaPane> GetOrderedPanes(IReadOnlyArray<CanvasDrawing> items)
        {
            // StackLayout panes sort by normalized range begin, then end; other panes use 1 + Id,
            // so Id 4 sorts as 5.
            return items.OfType<MediaPane>()
                .OrderBy(c => (c.Layout as StackLayout)?.NormalizedRange.Begin ?? ((1 + c.Id)))
                .ThenBy(c => (c.Layout as StackLayout)?.NormalizedRange.End ?? (1 + c.Id));
        }

        private static bool HasAnyLockedContent(IReadOnlyArray<CanvasDrawing> items)
        {
            return items.OfType<MediaPane>().Any(p => p.IsContentLocked);
        }

        #region Public Properties

        /// <summary>
        /// Lock, scrolling and split flags all read the ordered active panes and are true if any
        /// pane matches.
        /// </summary>
        public bool HasLockedContent => HasAnyLockedContent(ActivePanes);

        public IReadOnlyArray<MediaPane> ActivePanes => GetOrderedPanes(ReadOnly).ToReadOnly();

        public bool IsScrolling => ActivePanes.Any(c => c.Layout is ScrollingLayout);

        public bool IsSplit => ActivePanes.Any(c => c.Layout is SplitLayout);

        public MediaPaneContainer Owner => (MediaPaneContainer)base.Owner;
        
        #endregion

        #endregion
    }
}
