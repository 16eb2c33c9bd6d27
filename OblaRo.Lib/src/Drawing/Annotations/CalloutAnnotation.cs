/*
 * Shows a region of the parent's media a second time, in a popup the user can move and resize,
 * joined to the region by a connector. The three parts are Source (the marked region), Connector
 * (the band between them) and Popup. They are added to the canvas overlays when a canvas is bound,
 * and Update keeps them in step. Update runs on binding, on first reference, on shape, visibility
 * and parent-shape changes, and from UpdateTransforms. It needs a parent AnnotatedDrawing and
 * refreshes popup, source and connector in that order, because the connector is built from the
 * other two outlines. Child annotations are mirrored between the callout and its parts.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OblaRo.Drawing.Effects;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Utils;
using Rectangle = OblaRo.Spatial.Rectangle;
using Fit = OblaRo.Graphics.Layout.Fit;
using HorizontalAlign = OblaRo.Graphics.Layout.HorizontalAlign;
using VerticalAlign = OblaRo.Graphics.Layout.VerticalAlign;
using StrokeJointStyle = OblaRo.Graphics.StrokeJointStyle;

namespace OblaRo.Drawing.Annotations
{
    public class CalloutAnnotation : AnnotatedAnnotation
    {
        /// <summary>
        /// Keeps Source 1000 below the popup and Connector 2000 below it, so the connector is under
        /// the source, which is under the popup; for a popup ZIndex of 5, Source gets -995 and
        /// Connector -1995.
        /// </summary>
        public const int SourceZIndexOffset = -1000;
        public const int ConnectorZIndexOffset = -2000;
        public Size CornerRadius { get; set; }
        public float StrokeThickness { get; set; }

        public override bool CanHaveChildAnnotations => true;
        public override bool CanHaveParentAnnotation => false;
        /// <summary>
        /// True only while the popup's current interaction is a ResizeInteraction; false when there
        /// is no popup.
        /// </summary>
        public bool IsResizing => (Popup?.CurrentInteraction as ResizeInteraction) != null;

        /// <summary>
        /// The cast holds because the constructor hands a FilledStyle to the base.
        /// </summary>
        public new FilledStyle Style => (FilledStyle)base.Style;
        /// <summary>
        /// Stays false until InitializeLayout succeeds, so each Update retries it until parent
        /// media size, bounds and canvas bounds are all available.
        /// </summary>
        private bool IsDefaultLayoutInitialized { get; set; }
        private FitLayout DefaultLayout { get; set; }
        private AnnotationDrawing Popup { get; }
        public AnnotationDrawing Connector { get; }
        public AnnotationDrawing Source { get; }
        /// <summary>
        /// Re-entry guard: Update returns at once while a previous call is still refreshing the
        /// parts.
        /// </summary>
        private bool _isUpdatingParts;
        
        public CalloutAnnotation()
            : this(new Rectangle())
        {
        }
        
        /// <summary>
        /// The callout itself is hidden and fixed in place; users interact with Popup instead.
        /// Source and Popup are both created from the same shape instance.
        /// </summary>
        public CalloutAnnotation(Shape shape)
            : base(new FilledStyle(), shape)
        {
            CanUserPan = false;
            CanUserDrag = false;
            IsVisible = false;
            IsConstrainedToLayoutBounds = true;

            // Source ignores interactions; only the popup can be arranged, panned, dragged,
            // resized and stretched.
            Source = new AnnotationDrawing(shape, true, this)
            {
                Style =
                {
                    DrawStrokeOverChildren = true,
                },
                IsInteractionIgnored = true
            };

            // Connector starts without a shape; UpdateConnector assigns one once both outlines
            // exist.
            Connector = new AnnotationDrawing(false, this);

            Popup = new AnnotationDrawing(shape, true, this)
            {
                CanUserArrange = true,
                CanUserPan = true,
                CanUserDrag = true,
                CanUserResize = true,
                CanUserStretch = true,
                Style =
                {
                    DrawStrokeOverChildren = true
                },
            };
        }

        /// <summary>
        /// Source and Popup are not copied; the destination's Update rebuilds them from its own
        /// shape after the connector, thickness and radius are copied over.
        /// </summary>
        public override void CopyTo(CanvasDrawing destination, bool doNotIncludeChildren, bool doNotCopyMedia, bool copyPlatformInstanceReference, bool deepCopy)
        {
            base.CopyTo(destination, doNotIncludeChildren, doNotCopyMedia, copyPlatformInstanceReference, deepCopy);

            if (destination is CalloutAnnotation calloutAnnotation)
            {
                Connector.CopyTo(calloutAnnotation.Connector, true, true);
                calloutAnnotation.StrokeThickness = StrokeThickness;
                calloutAnnotation.CornerRadius = CornerRadius;
                calloutAnnotation.Update();
            }
        }

        /// <summary>
        /// The callout's own transforms are set from the popup's layout size and ToParent, so it
        /// reports where the popup is; false when the popup has no transforms.
        /// </summary>
        public override bool UpdateTransforms()
        {
            Update();
            var layout = Popup?.Transforms;

            return layout != null
                ? TransformsInternal.Update(layout.LayoutSize, layout.ToParent).DidAnyChange
                : false;
        }

        
        /// <summary>
        /// Overlays are added before Update so the parts are on the canvas when they are refreshed.
        /// </summary>
        protected override void BindCanvas(Canvas canvas)
        {
            base.BindCanvas(canvas);
            AddOverlays(canvas);
            Update();
        }

        /// <summary>
        /// Parts are taken off the overlays before the base unbinds the canvas.
        /// </summary>
        protected override void UnbindCanvas(Canvas canvas)
        {
            RemoveOverlays(canvas);
            base.UnbindCanvas(canvas);
        }

        /// <summary>
        /// A parent shape change triggers a full Update. A parent transform change only refreshes
        /// Source's transforms.
        /// </summary>
        protected override void BindParent(AnnotatedDrawing parent)
        {
            base.BindParent(parent);
            parent.ShapeChanged += HandleParentMediaChanged;
            parent.Transforms.TransformToCanvasChanging += HandleParentTransformToCanvasChanging;
            Update();
        }

        /// <summary>
        /// Detaches the same two handlers attached in BindParent.
        /// </summary>
        protected override void UnbindParent(AnnotatedDrawing parent)
        {
            base.UnbindParent(parent);
            parent.ShapeChanged -= HandleParentMediaChanged;
            parent.Transforms.TransformToCanvasChanging -= HandleParentTransformToCanvasChanging;
        }

        public override CanvasDrawing CloneEmpty()
        {
            return new CalloutAnnotation();
        }
        
        /// <summary>
        /// Hit-testing and layout use the popup's bounds when it has any, falling back to the base
        /// bounds when they are empty.
        /// </summary>
        protected override bool TryGetBounds(out Extent bounds)
        {
            var popupBounds = Popup?.Bounds ?? default(Extent);

            if (!popupBounds.IsEmpty)
            {
                bounds = popupBounds;
                return true;
            }
            
            return base.TryGetBounds(out bounds);
        }

        protected override void OnShapeChanging()
        {
            base.OnShapeChanging();
            Update();
        }

        /// <summary>
        /// Adds and removes on the callout are mirrored into Source and Popup under one suspension
        /// scope.
        /// </summary>
        protected override void OnChildCollectionChanged(ICollectionChanges<CanvasDrawing> changes, IReadOnlyArray<CanvasDrawing> items)
        {
            base.OnChildCollectionChanged(changes, items);
            using (BeginNotifySuspensionScope(true))
            {
                SyncChildrenChanges(changes, Source);
                SyncChildrenChanges(changes, Popup);
            }
        }

        /// <summary>
        /// The reverse direction: changes in a part's children flow back into the callout.
        /// SyncChildrenChanges skips Ids already present, so a mirrored item is not added again.
        /// </summary>
        protected void OnPartChildrenChanged(ICollectionChanges<CanvasDrawing> changes)
        {
            SyncChildrenChanges(changes, this);
        }

        protected override void OnMediaChanged()
        {
            base.OnMediaChanged();
            UpdateFill();
        }

        /// <summary>
        /// Suspending the callout also suspends all three parts, so their notifications are held
        /// and released together.
        /// </summary>
        protected override IEnumerable<NotifySuspensionScope> PropagateSuspension()
        {
            var enumerable = base.PropagateSuspension();

            enumerable = Popup == null ? enumerable : enumerable.Append(Popup.BeginNotifySuspensionScope(true));
            enumerable = Source == null ? enumerable : enumerable.Append(Source.BeginNotifySuspensionScope(true));
            enumerable = Connector == null ? enumerable : enumerable.Append(Connector.BeginNotifySuspensionScope(true));

            return enumerable;
        }

        protected override IEnumerable<NotifySynchronizationScope> PropagateSynchronization()
        {
            var enumerable = base.PropagateSynchronization();

            enumerable = Popup == null ? enumerable : enumerable.Append(Popup.BeginNotifySynchronizationScope(true));
            enumerable = Source == null ? enumerable : enumerable.Append(Source.BeginNotifySynchronizationScope(true));
            enumerable = Connector == null ? enumerable : enumerable.Append(Connector.BeginNotifySynchronizationScope(true));

            return enumerable;
        }
        
        /// <summary>
        /// The instance is remembered so Update can tell the default layout from one set by a
        /// caller.
        /// </summary>
        protected sealed override Layout CreateDefaultLayout()
        {
            var fitLayout = new FitLayout
            {
                HorizontalAlign = HorizontalAlign.Fit,
                VerticalAlign = VerticalAlign.Fit,
                Fit = Fit.Stretched,
            };

            DefaultLayout = fitLayout;
            return fitLayout;
        }
        
        /// <summary>
        /// Each part takes the callout's opacity; null parts are skipped.
        /// </summary>
        protected override void OnOpacityChanged()
        {
            base.OnOpacityChanged();

            var opacity = Style.Opacity;
            foreach (var d in new[] {Connector, Source, Popup})
            {
                if (d == null)
                {
                    continue;
                }

                d.Style.Opacity = opacity;
            }
        }

        /// <summary>
        /// Parts are refreshed before the base raises the visibility change.
        /// </summary>
        protected override void OnVisibleChanged()
        {
            Update();
            base.OnVisibleChanged();
        }

        /// <summary>
        /// The new ZIndex goes to the popup first; UpdateZIndex then derives the callout and the
        /// other parts from it.
        /// </summary>
        protected override void OnZIndexChanged()
        {
            if (Popup != null)
            {
                Popup.ZIndex = ZIndex;
            }
            base.OnZIndexChanged();
        }

        /// <summary>
        /// These handlers are attached here and detached in OnLastReferenceRemoved, so they are
        /// held only while the callout is referenced.
        /// </summary>
        protected override void OnFirstReferenceAdded(CancellationToken token)
        {
            Popup.ZIndexChanged += HandlePopupZIndexChanged;
            Popup.ChildCollectionChanged += HandlePartChildrenChanged;
            Popup.Children.ItemInteractionEnd += HandlePartItemInteractionEnd;
            Source.Children.ItemInteractionEnd += HandlePartItemInteractionEnd;
            
            token.ThrowIfCancellationRequested();

            Update();
            base.OnFirstReferenceAdded(token);
        }

        protected override void OnLastReferenceRemoved()
        {
            Popup.ZIndexChanged -= HandlePopupZIndexChanged;
            Popup.ChildCollectionChanged -= HandlePartChildrenChanged;
            Popup.Children.ItemInteractionEnd -= HandlePartItemInteractionEnd;
            Source.Children.ItemInteractionEnd -= HandlePartItemInteractionEnd;

            base.OnLastReferenceRemoved();
        }

        /// <summary>
        /// Runs all part refreshes inside one synchronization scope and one locked suspension
        /// scope. Observers then see one combined change. The finally block clears the guard even
        /// if a step throws.
        /// </summary>
        private void Update()
        {
            if (Parent is AnnotatedDrawing parent && !_isUpdatingParts)
            {
                try
                {
                    _isUpdatingParts = true;

                    // Prevents circular syncing of children
                    using (BeginNotifySynchronizationScope(true))
                    {
                        using (BeginNotifySuspensionScopeLocked(true))
                        {
                            // Reuses the current layout when it is a FitLayout; otherwise it
                            // creates the default one and installs it.
                            var layout = (Layout as FitLayout) ?? (FitLayout)CreateDefaultLayout();
                            Layout = layout;

                            // True only while the default layout has not yet been initialized, so
                            // one-time setup and BringForward happen on that pass alone.
                            var wasDefaultLayoutCreated = layout == DefaultLayout && !IsDefaultLayoutInitialized;

                            if (wasDefaultLayoutCreated)
                            {
                                IsDefaultLayoutInitialized = InitializeLayout(layout);
                            }

                            // Popup and Source must be current before UpdateConnector reads their
                            // transforms and outlines.
                            UpdatePopup(layout);
                            UpdateSource(parent);
                            UpdateConnector();

                            if (wasDefaultLayoutCreated)
                            {
                                // Puts the interaction bar above annotation being created
                                BringForward(true);
                            }

                            // Z-order is set last from the popup's final ZIndex.
                            UpdateFill();
                            UpdateZIndex();
                        }
                    }
                }
                finally
                {
                    _isUpdatingParts = false;
                }
            }
        }

        /// <summary>
        /// Gives the popup the callout's shape, mask, opacity and layout, then converts the
        /// canvas-space stroke and corner sizes into the popup's local space.
        /// </summary>
        private void UpdatePopup(FitLayout layout)
        {
            Popup.Shape = Shape;
            Popup.Mask = Shape;
            Popup.Style.Opacity = Style.Opacity;
            Popup.Layout = layout;

            // Need to evaluate first through lazy-loadable get
            var _ = Popup.Transforms.LayoutBounds;
            
            // Transforms are refreshed here so ToCanvas below reflects the new layout.
            Popup.UpdateTransforms();

            var toCanvas = Popup.Transforms.ToCanvas;

            // Update stroke thickness
            var stroke = Style.Stroke;
            // StrokeThickness is given in canvas units. If the popup is scaled 2× on the canvas, a
            // thickness of 4 becomes 2 locally and still draws as 4 on screen.
            var strokeThickness = toCanvas.Inverse.Transform(StrokeThickness);
            
            // A missing stroke or a negative converted thickness leaves the popup without a
            // stroke. Corners join rounded only when a CornerRadius is set.
            if (stroke != null && strokeThickness >=0)
            {
                stroke = new Stroke
                {
                    Thickness = strokeThickness,
                    Brush = stroke.Brush,
                    JointStyle = CornerRadius.IsEmpty ? StrokeJointStyle.Angled : StrokeJointStyle.Rounded
                };
                Popup.Style.Stroke = stroke;
            }
            else
            {
                Popup.Style.Stroke = null;
            }
            
            // Popup holds this same shape, so the local corner radius set here applies to the
            // popup outline.
            if (Shape is Rectangle rect)
            {
                rect.CornerRadius = toCanvas.Inverse.Transform(CornerRadius);
            }

            // Std effects should go on Popup (so show through convex hull)
            var effects = Effects.ReadOnly;
            // Popup takes the parent's non-overlay effects together with the callout's own
            // effects. The list is replaced only when its contents differ.
            var overlayEffects = ReadOnlyArray.Concat(
                Parent?.Effects.Where(e => !(e is OverlayEffect)).ToReadOnly() ?? ReadOnlyArray<Effect>.Empty,
                effects);
            var popupEffects = Popup.Effects.ReadOnly;

            // Counts are compared first so the element-wise check only runs on equal-length lists.
            if (overlayEffects.Count != popupEffects.Count || !overlayEffects.SequenceEqual(popupEffects))
            {
                Popup.Effects.SetItems(overlayEffects);
            }
        }

        /// <summary>
        /// Places Source over the annotated region of the parent and matches its shape and mask,
        /// with no stroke of its own.
        /// </summary>
        private void UpdateSource(CanvasDrawing parent)
        {
            Source.Style.Stroke = null;

            var shape = Shape;
            var mask = Mask ?? shape;

            // The rectangular shape is rebuilt from its bounds, so any corner radius set for the
            // popup does not carry over to Source.
            if (shape.IsRectangular)
            {
                // Set rectangular implementation to same as parent, to avoid curves when rendering to vector shape
                shape = new Rectangle(shape.Bounds);
                mask = shape;
            }

            var grandParent = parent.Parent;
            var greatGrandParent = grandParent?.Parent;

            var syncImmediately = false;

            // Since we don't want to copy callout, which has a connector and two copies, we use proxy layouts and transform so things stay in sync
            if (greatGrandParent != null)
            {
                // A new ProxyLayout is made only when it does not already track the parent's
                // transforms; syncImmediately then skips the explicit transform refresh below.
                if ((Source.Layout as ProxyLayout)?.Source != parent.Transforms)
                {
                    Source.Layout = new ProxyLayout(parent.Transforms);
                    syncImmediately = true;
                }

                var video = parent.Transforms.ToParent;
                var media = grandParent.Transforms.ToParent;
                var mediaToVideo = video.Apply(media);
                (Source.Layout as ProxyLayout).ToParentOverride = mediaToVideo;

                mask = shape;
            }

            // Shape and mask are reassigned only when not equivalent, avoiding change
            // notifications for identical geometry.
            if (Source.Shape?.IsEquivalent(shape) != true)
            {
                Source.Shape = shape;
            }
            if (Source.Mask?.IsEquivalent(mask) != true)
            {
                Source.Mask = mask;
            }

            // ReferenceAdded won't get called right away from Source
            if (!syncImmediately)
            {
                Source.UpdateTransforms();
            }
        }

        /// <summary>
        /// Builds the connector from both parts' outlines in parent space and aligns any linear
        /// gradient on it to the source and popup.
        /// </summary>
        private void UpdateConnector()
        {
            Connector.UpdateTransforms();

            // Draw polygon between source and popup shape
            var roundedShapeSegments = CanvasContext?.Settings.RoundedShapeSegments ?? 64;
            var toParentPopup = Popup.Transforms.ToParent;
            var toParentSource = Source.Transforms.ToParent;

            // Matrix transforms below toleranced mess up line widths if they are applied to the shapes themselves
            // Need to apply them after getting the outline
            var shapePopup = Popup.ToOutline(roundedShapeSegments).Transform(toParentPopup);
            var shapeSource = Source.ToOutline(roundedShapeSegments).Transform(toParentSource);

            var connectorShape = BuildConnectorShape(shapeSource, shapePopup);

            // With no connector shape, the previous one is kept and the brushes are left as they
            // were.
            if (connectorShape != null)
            {
                if (Connector.Shape?.IsEquivalent(connectorShape) != true)
                {
                    Connector.Shape = connectorShape;
                }

                UpdateConnectorBrush(Connector.Style.Fill, shapeSource, shapePopup, connectorShape);
                UpdateConnectorBrush(Connector.Style.Stroke?.Brush, shapeSource, shapePopup, connectorShape);
            }
        }

        /// <summary>
        /// Returns null when either outline is empty. It returns a convex hull when the point
        /// counts differ or both shapes are rectangular. Otherwise it returns a triangle strip
        /// pairing point i of the popup with point i of the source.
        /// </summary>
        private Shape BuildConnectorShape(Shape source, Shape popup)
        {
            var popupPoints = popup.Points;
            var sourcePoints = source.Points;

            if (popupPoints.Count == 0 || sourcePoints.Count == 0)
            {
                return null;
            }

            if (popupPoints.Count != sourcePoints.Count)
            {
                // We can get -1 values when a shape is not valid, in which case we won't have a solid to connect
                // So if we don't get the same number of i points, we revert to using a convex hull
                return Polygon.CreateConvexHull(source, popup);
            }

            if (source is RectangularShape && popup is RectangularShape)
            {
                // Simple convex hull for rectangular shapes is visually better
                return Polygon.CreateConvexHull(source, popup);
            }

            // For two 4-point outlines the buffer is p0,s0,p1,s1,p2,s2,p3,s3,p0,s0: 10 points,
            // with the first pair repeated to close the band.
            var buffer = new List<Point>();

            for (var i = 0; i < popupPoints.Count; i++)
            {
                buffer.Add(popupPoints[i]);
                buffer.Add(sourcePoints[i]);
            }

            buffer.Add(popupPoints[0]);
            buffer.Add(sourcePoints[0]);

            return new TriangleStrip(buffer.AsReadOnlyArray());
        }

        /// <summary>
        /// Only linear gradients are adjusted; their endpoints are set in 0–1 coordinates relative
        /// to the connector's bounding box.
        /// </summary>
        private void UpdateConnectorBrush(Brush brush, Shape source, Shape popup, Shape connector)
        {
            if (brush is LinearGradientBrush lgb)
            {
                var w = connector.Width;
                var h = connector.Height;
                var sourceRect = new Extent(source.Left - connector.Left, source.Top - connector.Top, source.Width, source.Height);
                var popupRect = new Extent(popup.Left - connector.Left, popup.Top - connector.Top, popup.Width, popup.Height);
                var srcCenterX = sourceRect.Center.X;
                var srcCenterY = sourceRect.Center.Y;
                var popCenterX = popupRect.Center.X;
                var popCenterY = popupRect.Center.Y;

                // We want the gradient to be aligned with the connector triangles
                // Need to check of popup is above or below relative to source
                if (Math.Abs(sourceRect.Top - popupRect.Bottom) > Math.Abs(sourceRect.Bottom - popupRect.Top))
                {
                    srcCenterY = sourceRect.Top;
                    popCenterY = popupRect.Bottom;
                }
                else
                {
                    srcCenterY = sourceRect.Bottom;
                    popCenterY = popupRect.Top;
                }
                
                lgb.GradientBegin = new Point(srcCenterX / w, srcCenterY / h);
                lgb.GradientEnd = new Point(popCenterX / w, popCenterY / h);
            }
        }

        /// <summary>
        /// The callout's fill must be a MediaBrush; otherwise Guard.Throw is raised and nothing is
        /// updated.
        /// </summary>
        private void UpdateFill()
        {
            if (!(Style.Fill is MediaBrush brush))
            {
                Guard.Throw(new Exception("Callout must have a media brush"));
                return;
            }

            var bounds = Shape.Bounds;

            // Skipped while the media size is still zero, since the media is not
            // yet measured.
            if (brush.MediaSize.IsEquivalentToZero())
            {
                return;
            }

            brush.Viewport.FullSize = brush.MediaSize;
            brush.Viewport.Bounds = bounds;

            // Each part that lacks a media fill is given the callout's fill. Each part's viewport
            // is then set to the callout's shape bounds, and its media is filled in if missing.
            if (!(Popup.Style.Fill is MediaBrush))
            {
                Popup.Style.Fill = Style.Fill;
            }

            if ((Popup?.Style.Fill as MediaBrush) is var popupBrush && popupBrush != null)
            {
                popupBrush.Viewport.Bounds = bounds;

                if (popupBrush.Media == null)
                {
                    popupBrush.Media = brush.Media;
                }
            }

            if (!(Source.Style.Fill is MediaBrush))
            {
                Source.Style.Fill = Style.Fill;
            }

            if ((Source?.Style.Fill as MediaBrush) is var sourceBrush && sourceBrush != null)
            {
                sourceBrush.Viewport.Bounds = bounds;

                if (sourceBrush.Media == null)
                {
                    sourceBrush.Media = brush.Media;
                }
            }
        }

        /// <summary>
        /// The callout takes the popup's ZIndex, and Source and Connector sit below it by their
        /// fixed offsets.
        /// </summary>
        private void UpdateZIndex()
        {
            var source = Source;
            var connector = Connector;

            ZIndex = Popup.ZIndex;

            if (source != null)
            {
                source.ZIndex = Popup.ZIndex + SourceZIndexOffset;
            }

            if (connector != null)
            {
                connector.ZIndex = Popup.ZIndex + ConnectorZIndexOffset;
            }
        }
        
        /// <summary>
        /// Existing children are cloned into Source and Popup before the parts are added. The parts
        /// are added in the order Source, Connector, Popup.
        /// </summary>
        private void AddOverlays(Canvas canvas)
        {
            var overlays = canvas?.MediaContainer?.Overlays;
            Guard.IsNotNull(overlays);

            var children = ReadOnlyChildren;

            if (children.Count > 0)
            {
                SyncChildrenChanges(children.Adds(), Source);
                SyncChildrenChanges(children.Adds(), Popup);
            }

            overlays.AddRange(new AnnotationDrawing[] { Source, Connector, Popup }.AsReadOnlyArray());
        }

        private void RemoveOverlays(Canvas canvas)
        {
            var overlays = canvas?.MediaContainer?.Overlays;
            Guard.IsNotNull(overlays);
            overlays.RemoveRange(new AnnotationDrawing[] { Source, Connector, Popup }.AsReadOnlyArray());
        }

        /// <summary>
        /// Returns false, so a later Update retries, when there is no parent, no parent media size,
        /// or when the callout bounds, canvas bounds or media size are empty.
        /// </summary>
        private bool InitializeLayout(FitLayout layout)
        {
            if (!(Parent is AnnotatedDrawing parent))
            {
                return false;
            }

            if (!parent.TryGetMediaSize(out var mediaSize))
            {
                return false;
            }

            var bounds = Bounds;

            var canvas = Canvas;
            var canvasBounds = canvas?.Bounds ?? default(Extent);

            if (bounds.IsEmpty || canvasBounds.IsEmpty || mediaSize.IsEmpty)
            {
                return false;
            }

            Guard.IsNotNull(canvas);
            var popupMargin = canvas.CanvasContext.Settings.ToolSettings.CalloutSettings.PopupMargin;

            // Widens the region to the canvas aspect around its centre. For 200×100 bounds on a
            // 1600×900 canvas, 2 > 1.78, so the height becomes 200/1.78 ≈ 112.5, centred on the
            // old centre.
            if (bounds.Aspect.Ratio > canvasBounds.Aspect.Ratio)
            {
                var expandedHeight = bounds.Width / canvasBounds.Aspect.Ratio;
                bounds = new Extent(bounds.X, bounds.Center.Y - (expandedHeight / 2), bounds.Width, expandedHeight);
            }
            else
            {
                var expandedWidth = bounds.Height * canvasBounds.Aspect.Ratio;
                bounds = new Extent(bounds.Center.X - (expandedWidth / 2), bounds.Y, expandedWidth, bounds.Height);
            }

            // The canvas-pixel popup margin is scaled to region units. A 16-pixel left margin on a
            // 1600-wide canvas becomes 16/1600×200 = 2 for a 200-wide region.
            var popupDisplayMargin = new Thickness(
                    popupMargin.Left / canvasBounds.Width * bounds.Width,
                    popupMargin.Top / canvasBounds.Height * bounds.Height,
                    popupMargin.Right / canvasBounds.Width * bounds.Width,
                    popupMargin.Bottom / canvasBounds.Height * bounds.Height);

            bounds = bounds.Expand(popupDisplayMargin);

            // Both FitRange values are set under one suspension scope so the layout reacts once.
            using (layout.BeginNotifySuspensionScope(true))
            {
                layout.FitRange.FullSize = mediaSize;
                layout.FitRange.Bounds = bounds;
            }

            return true;
        }

        /// <summary>
        /// Removals are applied before adds. Only added items that are annotations, allowed by the
        /// target and whose Id is not already among its children are cloned in.
        /// </summary>
        private static void SyncChildrenChanges(ICollectionChanges<CanvasDrawing> changes, AnnotatedDrawing to)
        {
            var ids = to.ReadOnlyChildren.Select(c => c.Id).ToArray();

            var added = changes.Added.ToReadOnlyWhereOfType<Annotation>();
            var removed = changes.Removed.ToReadOnlyWhereOfType<Annotation>();
            var toAdd = added
                .Where(a => to.CanHaveAnnotation(a) && !ids.Contains(a.Id))
                .SelectClonesToReadOnly(false)
                .ToReadOnly();

            to.Children.RemoveRange(removed);
            to.Children.AddRange(toAdd);
        }

        private void HandlePartChildrenChanged(object sender, CollectionChangeEventArgs<CanvasDrawing> e)
        {
            OnPartChildrenChanged(e.Changes);
        }

        private void HandlePopupZIndexChanged(object sender, EventArgs e)
        {
            UpdateZIndex();
        }

        private void HandleParentMediaChanged(object sender, EventArgs e)
        {
            Update();
        }

        /// <summary>
        /// Only Source depends on the parent's canvas transform, so the rest of Update is skipped
        /// here.
        /// </summary>
        private void HandleParentTransformToCanvasChanging(object sender, EventArgs e)
        {
            Source.UpdateTransforms();
        }

        /// <summary>
        /// The nearest media drawing above this callout: the media it annotates.
        /// </summary>
        private MediaDrawing FindFirstMedia()
        {
            for (CanvasDrawing parent = Parent; parent != null; parent = parent.Parent)
            {
                if (parent is MediaDrawing media)
                    return media;
            }

            return null;
        }

        /// <summary>
        /// Finds every item with the same Id under the nearest media ancestor, the callout, the
        /// popup and the source, except the item itself. The finished item is copied into each.
        /// </summary>
        private void HandlePartItemInteractionEnd(object sender, ItemEventArgs<CanvasDrawing> e)
        {
            // Copy interaction to other parts
            var otherInStack = FindFirstMedia()?.Children.ReadOnly.Where(c => c.Id == e.Item.Id)
                ?? ReadOnlyArray<CanvasDrawing>.Empty;

            var candidates = otherInStack
                .Concat(Children.ReadOnly.Where(c => c.Id == e.Item.Id))
                .Concat(Popup?.Children.ReadOnly.Where(c => c.Id == e.Item.Id) ?? ReadOnlyArray<CanvasDrawing>.Empty)
                .Concat(Source?.Children.ReadOnly.Where(c => c.Id == e.Item.Id) ?? ReadOnlyArray<CanvasDrawing>.Empty)
                .Where(a => a != e.Item);

            // The candidates are materialized before copying, so the copies do not disturb the
            // enumeration.
            foreach (var candidate in candidates.ToReadOnly())
            {
                e.Item.CopyTo(candidate, false);
            }
        }
    }
}
