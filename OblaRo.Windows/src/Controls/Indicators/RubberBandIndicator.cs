/*
 * Shows the outline of a shape while it is being placed, drawn with a black stroke and a soft
 * white halo. The shape is wrapped in a proxy item that has a transparent fill and a ProxyLayout
 * built from the given transforms. An optional pending target is kept next to the proxy. While
 * loaded, the indicator holds a reference on its target item, taken before the base load step and
 * released after the base unload step.
 */
using OblaRo.Spatial;
using OblaRo.ViewModels;
using OblaRo.Drawing;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace OblaRo.Windows.Controls.Indicators
{
    public class RubberBandIndicator : PlacementIndicator
    {
        public RubberBandIndicator(Shape shape, ILayoutTransforms transforms, ICanvasViewModel canvasViewModel)
            : this(shape, transforms, null, canvasViewModel)
        {
        }

        /// <summary>
        /// Builds the proxy from the pending target's own shape, so the band starts as the outline
        /// of that item.
        /// </summary>
        public RubberBandIndicator(ItemVisual<CanvasDrawing> pendingTarget, ILayoutTransforms transforms, ICanvasViewModel canvasViewModel)
            : this(CreateTargetProxy(pendingTarget.Item.Shape, transforms, canvasViewModel.CanvasContext), pendingTarget, canvasViewModel)
        {
        }

        public RubberBandIndicator(Shape shape, ILayoutTransforms transforms, ItemVisual<CanvasDrawing> pendingTarget, ICanvasViewModel canvasViewModel)
            : this(CreateTargetProxy(shape, transforms, canvasViewModel.CanvasContext), pendingTarget, canvasViewModel)
        {
        }

        public RubberBandIndicator(ItemVisual<CanvasDrawing> targetProxy, ItemVisual<CanvasDrawing> pendingTarget, ICanvasViewModel canvasViewModel)
            : base(targetProxy, canvasViewModel)
        {
            PendingTarget = pendingTarget;
            ZIndex = 4;
        }

        public ItemVisual<CanvasDrawing> PendingTarget { get; }

        protected override void UpdateIndicatorStyle()
        {
            base.UpdateIndicatorStyle();

            Stroke = new Pen()
            {
                LineJoin = PenLineJoin.Round,
                Thickness = 2d,
                Brush = new SolidColorBrush()
                {
                    Color = Colors.Black,
                    Opacity = 1d,
                }
            };

            // Freezing makes the pen read-only, so WPF no longer tracks changes to it.
            Stroke.Freeze();

            // A shadow depth of zero puts the white shadow directly under the stroke, so Direction
            // has no effect and the blur appears as a light edge around the black line.
            var shadow = new DropShadowEffect()
            {
                Color = Colors.White,
                Opacity = 0.8,
                Direction = 270d,
                ShadowDepth = 0,
                BlurRadius = 2,
                RenderingBias = RenderingBias.Performance,
            };

            shadow.Freeze();
            Effect = shadow;
        }

        protected override void OnLoaded()
        {
            // Because the reference is taken before base.OnLoaded and released after
            // base.OnUnloaded, the item stays referenced for the whole time the base class works
            // with it.
            Target.Item.AddReference();
            base.OnLoaded();
        }

        protected override void OnUnloaded()
        {
            base.OnUnloaded();
            Target.Item.RemoveReference();
        }

        #region Helpers -

        // Creates a visual-use only drawing proxy with a trivial drawing style and proxy layout
        public static ItemVisual<CanvasDrawing> CreateTargetProxy(Shape shape, ILayoutTransforms transforms, Services.ICanvasContext canvasContext)
        {
            var drawing = new CanvasDrawing<FilledStyle>(shape)
            {
                Style = { Fill = Drawing.Brushes.Transparent },
                Layout = new ProxyLayout(transforms)
            };

            return new ItemVisual<CanvasDrawing>(drawing, canvasContext);
        }

        #endregion
    }
}
