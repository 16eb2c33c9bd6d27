/*
 * Draws a drop shadow as its own visual inserted beneath the owner's content, instead of setting a
 * platform effect on the drawing. On attaching, the effect is cloned and its blur radius is scaled
 * to the owner's capture scale. On attach, the shadow visual is created and its drawing visual
 * becomes the target. Each update refreshes the shadow, and detaching removes the visual and
 * clears the target.
 */
using System.Windows;

using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.Threading;

using WinMedia = System.Windows.Media;
using OblaRo.Controls;

namespace OblaRo.Windows.Controls {
    public class DropShadowEffectRenderer
        : EffectRenderer<DropShadowEffect> {
        private DropShadowEffect ScaledEffect { get; set; }

        private Shape ShadowShape { get; set; }

        public DropShadowVisual DropShadowVisual { get; set; }

        protected new OwnedDrawingVisual Target {
            get => (OwnedDrawingVisual)base.Target;
            set => base.Target = value;
        }

        public DropShadowEffectRenderer(DropShadowEffect effect,
            CanvasDrawingVisual owner) : base(effect, owner) => IsMaskRequired = false;

        protected override void OnAttaching() {
            ScaledEffect =
                (DropShadowEffect)((CopyableObject<Effect>)Effect).Clone(true);

            // The blur is divided by the larger capture-scale dimension: a radius of 10 at a
            // largest dimension of 2 becomes 5.
            ScaledEffect.BlurRadius =
                Effect.BlurRadius /
                Owner.CaptureScale.LargestDimension;

            base.OnAttaching();
        }

        protected override void OnAttached() {
            var dsVisual =
                new DropShadowVisual(Owner, ScaledEffect);

            var target = dsVisual.DrawingVisual;

            // Index 0 puts the shadow first among ContentRoot's children, so WPF draws it below
            // the later content.
            Owner.ContentRoot.Children.Insert(0, dsVisual);

            Target = target;
            DropShadowVisual = dsVisual;
            base.OnAttached();
        }

        protected override void OnDetached() {
            var dsVisual = DropShadowVisual;
            // The visual and target are read before being nulled, since they are still needed for
            // removal and clearing.
            OwnedDrawingVisual target = Target;
            Guard.IsNotNull(target, nameof(target));

            Target = null;
            DropShadowVisual = null;

            Owner.ContentRoot.Children.Remove(dsVisual);

            target.Effect = null;
            base.OnDetached();
        }

        /// <summary>
        /// The shadow follows the drawing each time the drawing renders.
        /// </summary>
        protected override bool OnUpdating() {
            base.OnUpdating();

            DropShadowVisual?.Refresh();
            // Returning true only while a shadow visual exists makes the base Update call
            // OnUpdated only in that case.
            return DropShadowVisual != null;
        }
    }
}
