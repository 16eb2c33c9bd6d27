/*
 * Two containers sit under a MediaContainer. OverlayContainer is a transparent, unmasked layer
 * with ZIndex at Constants.ZIndexMax and a RangeLayout. MediaPaneContainer holds panes in a
 * MediaPaneList and keeps one of them as ActivePane. Each child change calls UpdateActivePane,
 * which keeps the current pane if it is still present. Failing that, it prefers a new pane whose
 * split layout is equivalent to the old one, and otherwise takes the first pane. ActivePane
 * changes and canvas binding both rerun UpdateStyle. When two or more panes are shown, only the
 * active one gets the settings' active background.
 */
using System;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Services;
using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.Drawing
{
    public class OverlayContainer : DrawingContainer
    {
        public OverlayContainer(MediaContainer owner) : base(owner.CanvasContext)
        {
            IsVisible = true;
            // Masking stays off; OnShapeChanging clears Mask again on each shape change so a shape
            // update leaves the overlay without one.
            AutoGenerateMask = false;
            Mask = null;

            Owner = owner;
            IsConstrainedToLayoutBounds = false;
            Style.Fill = new SolidColorBrush(Colors.Transparent);
            ZIndex = Constants.ZIndexMax;
        }

        protected override void OnShapeChanging()
        {
            base.OnShapeChanging();
            Mask = null;
        }

        protected override Layout CreateDefaultLayout()
        {
            return new RangeLayout();
        }

        public MediaContainer Owner { get; }
    }

    #region class MediaPaneContainer

    public class MediaPaneContainer : DrawingContainer
    {
        private MediaPane _activePane;

        public event EventHandler ActivePaneChanged;

        public MediaPaneContainer(MediaContainer owner) : base(owner.CanvasContext)
        {
            IsVisible = true;
            AutoGenerateMask = true;
            // Sits at -1, below the overlay's Constants.ZIndexMax.
            ZIndex = -1;

            Owner = owner;
            // Reading Children makes the list exist right after construction; the MediaPaneList
            // constructor then resets to one blank pane.
            _ = Children;
        }

        #region Overridden Methods

        protected override DrawingChildList CreateChildList()
        {
            return new MediaPaneList(this);
        }

        protected override void OnChildCollectionChanged(ICollectionChanges<CanvasDrawing> changes, IReadOnlyArray<CanvasDrawing> items)
        {                            
            base.OnChildCollectionChanged(changes, items);
            // Only MediaPane items of the new collection are candidates for the active pane.
            UpdateActivePane(items.ToReadOnlyWhereOfType<MediaPane>());
        }

        protected virtual void OnActivePaneChanged()
        {
            // Also runs when UpdateActivePane keeps the same pane, so styles are refreshed after
            // every child change.
            UpdateStyle();
        }

        protected override void BindCanvas(Canvas canvas)
        {
            base.BindCanvas(canvas);            
            UpdateStyle();
        }

        #endregion

        #region Public Methods

        public void UpdateStyle()
        {
            var cc = CanvasContext;
            // Does nothing until the child list and a canvas context exist; BindCanvas calls it
            // again once a canvas is bound.
            if (!IsChildrenCreated || cc == null)
            {
                return;
            }

            var inactive = new FilledStyle() { Fill = Brushes.Transparent };
            var active = CanvasContext.Settings.ActivePaneBackgroundStyle?.Clone(true);
            // A filled active style with no Fill gets Transparent so the active pane never
            // receives a null fill.
            if (active is FilledStyle filled && filled.Fill == null)
            {
                filled.Fill = Brushes.Transparent;
            }

            // The container's own style is always the transparent inactive one.
            inactive.CopyTo(Style);

            var panes = Children.ActivePanes;
            if (panes == null)
            {
                return;
            }

            // With zero or one pane there is no highlight; a single pane gets the inactive style.
            if (panes.Count < 2)
            {
                if (panes.Count == 1)
                {
                    inactive.CopyTo(panes[0].Style);
                }

                return;
            }

            var activePane = ActivePane;
            foreach (MediaPane pane in panes)
            {
                if (pane == activePane)
                {
                    // When the settings define no active style, the active pane's style is left as
                    // it was.
                    active?.CopyTo(pane.Style);
                }
                else
                {
                    inactive.CopyTo(pane.Style);
                }
            }
        }

        #endregion

        #region Private Methods

        private bool UpdateActivePane(IReadOnlyArray<MediaPane> panes)
        {
            var oldPane = ActivePane;
            // If the current pane is still present it stays active, styles are refreshed and false
            // is returned.
            if (panes.Contains(oldPane))
            {
                OnActivePaneChanged();
                return false;
            }

            using (TimedLocker.Lock(SyncLock, true))
            {
                var layout = oldPane?.Layout;
                if (layout is SplitLayout split)
                {
                    // Example: when the active pane of a vertical split is replaced, a new pane
                    // whose SplitLayout is equivalent takes over the active role.
                    var similar = panes.FirstOrDefault(i => i.Layout is SplitLayout s && s.IsEquivalent(split));
                    if(similar != null)
                    {
                        ActivePane = similar;
                        return true;
                    }
                }

                // Otherwise the first pane becomes active, or null when there are none.
                ActivePane = panes.FirstOrDefault();
            }

            return true;
        }

        #endregion

        #region Public Properties
        
        public MediaPane ActivePane
        {
            get => _activePane;
            set
            {
                if (!Notifier.SetProperty(ref _activePane, value, out var old, true))
                {
                    return;
                }

                OnActivePaneChanged();
                Notifier.RaiseEvent(ActivePaneChanged);
                OnPropertyChanged();
            }
        }

        public MediaContainer Owner { get; }

        /// <summary>
        /// The cast holds because CreateChildList always builds a MediaPaneList.
        /// </summary>
        public new MediaPaneList Children => (MediaPaneList)base.Children;

        public new ICanvasContext CanvasContext => base.CanvasContext;

        #endregion
    }
    #endregion
}
