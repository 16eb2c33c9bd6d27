/*
 * Keeps one pane of media drawings and tracks the descendant MediaDrawing with the highest Id as
 * ActiveMedia, raising ActiveMediaChanged with added and removed sets whenever that choice
 * changes. The static Create wraps each media drawing in its own pane. It picks a split layout by
 * position when split-screen is requested, and otherwise reuses the drawing's ParentLayout. It
 * also carries the drawing's parent lock flag onto the pane. The extension CopyMediaLayoutTo
 * copies the active media's fit settings onto another drawing and can pan it to the top or bottom
 * edge using the pane's transforms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Spatial;
using Fit = OblaRo.Graphics.Layout.Fit;
using HorizontalAlign = OblaRo.Graphics.Layout.HorizontalAlign;
using VerticalAlign = OblaRo.Graphics.Layout.VerticalAlign;

namespace OblaRo.Drawing
{
    public class MediaPane : DrawingContainer<MediaPane>
    {
        private bool _isContentLocked;
        /// <summary>
        /// Cached result of the descendant search; written only through the private ActiveMedia
        /// setter so the change event and property notification fire.
        /// </summary>
        private MediaDrawing _activeMedia;

        public event EventHandler<CollectionChangeEventArgs<MediaDrawing>> ActiveMediaChanged;

        public MediaPane() : base()
        {
            ZIndex = DefaultZIndex;
        }

        #region Overridden Methods

        protected override Layout CreateDefaultLayout()
        {
            // Panes scroll by default; Create replaces this only for split modes or when the
            // drawing has a ParentLayout.
            return new ScrollingLayout();
        }

        protected override void OnDescendantCollectionChanged(ICollectionChanges<CanvasDrawing> changes, IReadOnlyArray<CanvasDrawing> items)
        {
            base.OnDescendantCollectionChanged(changes, items);

            // Recomputed on every descendant change: with no children it clears to null, otherwise
            // it picks the MediaDrawing with the greatest Id, e.g. Ids 3, 7, 5 give 7; reselecting
            // the same drawing raises nothing because the setter returns early.
            ActiveMedia = ChildCount == 0 ? null :
                this.FindDescendants<MediaDrawing>()
                    .OrderBy(m => m.Id)
                    .LastOrDefault();
        }

        #endregion

        #region Public Methods

        public static IReadOnlyArray<MediaPane> Create(IReadOnlyArray<MediaDrawing> media, SplitScreenMode splitScreenMode = SplitScreenMode.NotSplit, float splitScreenGap = 0f)
        {
            // No media gives the shared empty array and creates no panes.
            if (media.Count == 0)
            {
                return ReadOnlyArray<MediaPane>.Empty;
            }

            List<MediaPane> panes = new List<MediaPane>();
            // Zero-based position of the pane, passed to SplitLayout.Create so three media under
            // SplitHorizontal get vertical split layouts with indices 0, 1 and 2, all with the
            // same gap.
            int num = 0;
            float gap = splitScreenGap;
            foreach (MediaDrawing drawing in media)
            {
                MediaPane pane = new MediaPane();

                switch (splitScreenMode)
                {
                    // SplitHorizontal maps to a Vertical stack orientation and SplitVertical to a
                    // Horizontal one.
                    case SplitScreenMode.SplitHorizontal:
                        pane.Layout = SplitLayout.Create(StackOrientation.Vertical, num, gap);
                        break;

                    case SplitScreenMode.SplitVertical:
                        pane.Layout = SplitLayout.Create(StackOrientation.Horizontal, num, gap);
                        break;

                    default:
                        // Without split-screen the pane takes the drawing's ParentLayout when it
                        // has one, else keeps its default ScrollingLayout.
                        Layout layout = drawing.ParentLayout;
                        if (layout != null)
                        {
                            pane.Layout = layout;
                        }
                        break;
                }

                // Only ever sets the lock; an unlocked drawing leaves the pane at its default
                // false.
                if (drawing.IsParentContentLocked)
                {
                    pane.IsContentLocked = true;
                }
                
                // The drawing becomes a child here, so it is a descendant that ActiveMedia can be
                // chosen from.
                pane.Children.Add(drawing);
                panes.Add(pane);

                num++;
            }

            return panes.AsReadOnlyArray();
        }

        #endregion

        #region Public Properties

        public bool IsContentLocked
        {
            get => _isContentLocked;
            set => Notifier.SetProperty(ref _isContentLocked, value);
        }

        public static int DefaultZIndex => 1;

        public MediaDrawing ActiveMedia
        {
            get => _activeMedia;
            private set
            {
                // SetProperty returns false when the value is unchanged, so no event is raised;
                // old receives the previous drawing for the removed set.
                if (!Notifier.SetProperty(ref _activeMedia, value, out var old, true))
                {
                    return;
                }

                // Null-dropping arrays, so a change from null to a drawing reports one added and
                // no removed item, and clearing reports only a removal.
                var added = value.AsReadOnlyArrayOfWhereNotNull();
                var removed = old.AsReadOnlyArrayOfWhereNotNull();
                var changes = CollectionChangeEventArgs.Create(CollectionChanges.Create(added, removed));
                Notifier.RaiseEvent(ActiveMediaChanged, changes);

                OnPropertyChanged();
            }
        }

        #endregion
    }

    public static class MediaPaneExtensions
    {
        /// <summary>
        /// Returns false and changes nothing when the pane has no canvas context, the active
        /// media's source record parent is not IL1Media, or target is null; the media value serves
        /// only this check.
        /// </summary>
        public static bool CopyMediaLayoutTo(this MediaPane pane, MediaDrawing target, Side? panTo = null)
        {
            IL1Media media = pane?.ActiveMedia?.RecordSet.MediaSourceRecord?.Parent as IL1Media;
            if (pane?.Canvas?.CanvasContext == null || media == null || target == null)
            {
                return false;
            }

            // An active media without a FitLayout yields Fit alignments, Scaled fit and the full
            // range.
            FitLayout oldFitLayout = pane.ActiveMedia.Layout as FitLayout;
            HorizontalAlign halign = oldFitLayout?.HorizontalAlign ?? HorizontalAlign.Fit;
            VerticalAlign valign = oldFitLayout?.VerticalAlign ?? VerticalAlign.Fit;
            Fit fit = oldFitLayout?.Fit ?? Fit.Scaled;
            var rangeNormal = oldFitLayout == null ? FitLayout.Full : oldFitLayout.FitRange.NormalizedBounds;

            // Reuses the target's FitLayout if it has one, otherwise installs a new one before
            // copying values into it.
            FitLayout newFitLayout = target.Layout as FitLayout;
            if (newFitLayout == null)
            {
                newFitLayout = new FitLayout();
                target.Layout = newFitLayout;
            }

            newFitLayout.FitRange.NormalizedBounds = rangeNormal;
            newFitLayout.HorizontalAlign = halign;
            newFitLayout.VerticalAlign = valign;
            newFitLayout.Fit = fit;
            
            if(panTo.HasValue)
            {
                switch(panTo.Value)
                {
                    case Side.Top:
                        PanInteraction.PanToTop(target, pane.ActiveMedia.Transforms, pane.Transforms);
                        break;

                    case Side.Bottom:
                        PanInteraction.PanToBottom(target, pane.ActiveMedia.Transforms, pane.Transforms);
                        break;

                    case Side.Left:
                    // Left and Right throw after the fit settings above have already been written
                    // to the target.
                    case Side.Right:
                        throw new ArgumentException("Specified pan not supported.");
                }
            }

            return true;
        }
    }
}
