/*
 * Effect renderers that map an effect onto a WPF container visual. The generic class only retypes
 * Effect. The base class keeps the effect, the platform effect and the media provider reached
 * through the owner's canvas context.
 */
using OblaRo.Drawing.Effects;
using OblaRo.Services;
using OblaRo.Spatial;

using WinMedia = System.Windows.Media;
using OblaRo.Controls;

namespace OblaRo.Windows.Controls {
    public abstract class EffectRenderer<TEffect>
        : EffectRenderer
        where TEffect : Effect {

        /// <summary>
        /// The cast cannot fail, because the constructor accepts only a TEffect.
        /// </summary>
        public new TEffect Effect => (TEffect)base.Effect;

        public EffectRenderer(TEffect effect, CanvasDrawingVisual owner)
            : base(effect, owner) { }
    }

    public abstract class EffectRenderer : EffectRendererBase {
        protected OblaRo.Services.IWpfMediaProvider MediaProvider =>
            (OblaRo.Services.IWpfMediaProvider)Owner.CanvasContext.MediaProvider;

        protected WinMedia.Effects.Effect PlatformEffect { get; set; }

        public Effect Effect { get; }

        public EffectRenderer(Effect effect, CanvasDrawingVisual owner)
            : base(owner) => Effect = effect;

        protected override void OnDetached() {
            var target = Target;
            base.OnDetached();

            // The target's effect is cleared only if it is still the one this renderer set, so an
            // effect assigned by anything else is left untouched.
            if (target != null &&
                target.Effect == PlatformEffect) {
                target.Effect = null;
            }
        }
    }
}
