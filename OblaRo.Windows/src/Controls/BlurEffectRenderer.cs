/*
 * Applies a blur to a canvas visual through the WPF BlurEffect. Attaching makes a private copy of
 * the blur with its radius divided by the owner's capture scale and picks the visual to blur. Each
 * update reuses the blur already on the target while its radius still matches, otherwise asks the
 * media provider for a new one, then freezes it, installs it and schedules a delayed cache
 * refresh. Detaching removes the effect from the target.
 */
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;

using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using WindowsBlurEffect = System.Windows.Media.Effects.BlurEffect;
using OblaRo.Controls;

namespace OblaRo.Windows.Controls
{
    public class BlurEffectRenderer : EffectRenderer<BlurEffect>
    {
        #region constructors

        public BlurEffectRenderer(BlurEffect effect, CanvasDrawingVisual owner)
            : base(effect, owner)
        {
            // A mask is needed only when edges are not feathered.
            this.IsMaskRequired = !this.Effect.UseFeatheredEdges;
        }
        #endregion

        protected override void OnAttaching()
        {
            this.ScaledEffect = (BlurEffect)this.Effect.Clone(true);
            // The radius is divided by the largest capture scale dimension: a radius of 10 at a
            // scale of 2 gives 5.
            this.ScaledEffect.BlurRadius = Effect.BlurRadius / Owner.CaptureScale.LargestDimension;

            // Blurring children blurs the owner's whole content; otherwise only its background is
            // blurred.
            if(Effect.BlurChildren)
                this.Target = Owner.AllContent;
            else
                this.Target = Owner.Background;

            base.OnAttaching();
        }

        protected override void OnDetached()
        {
            base.OnDetached();
            // Runs after the base detach so the target loses its blur last.
            this.Target.Effect = null;
        }

        protected override bool OnUpdating()
        {
            base.OnUpdating();

            // A WPF blur on the target that this renderer did not set is left alone and the update
            // is reported as not done.
            if(Target.Effect is WindowsBlurEffect wbe && wbe != this.PlatformEffect)
                return false;

            var targetRadius = this.ScaledEffect.BlurRadius;

            WindowsBlurEffect platformEffect = Target.Effect as WindowsBlurEffect;
            // When the radius no longer matches, the existing effect is dropped and a new one is
            // built below.
            bool isTargetEffectStale = !OblaRo.Extensions.NumericExtensions.IsEquivalent(targetRadius, (float)(platformEffect?.Radius ?? 0d));
            if(isTargetEffectStale)
                platformEffect = null;

            this.MaskPadding = this.Owner.Item.Overscan;
            if(platformEffect is null)
            {
                platformEffect = MediaProvider.GetPlatformEffect(ScaledEffect, Owner.CanvasContext) as WindowsBlurEffect;
                // The provider may return null or a non-blur effect; either way the target is
                // cleared and the update fails.
                if(platformEffect is null)
                {
                    this.Target.Effect = null;
                    return false;
                }
            }

            if(platformEffect.CanFreeze)
                platformEffect.Freeze();

            this.PlatformEffect = platformEffect;
            this.Target.Effect = platformEffect;

            var cache = Owner?.CacheContext;
            if(cache != null)
                Task.Run(async () =>
                {
                    await Task.Delay(1000);
                    await Owner.Dispatcher.InvokeAsync(() => cache.InvalidateCache(true));
                });

            return true;
        }

        protected override void OnUpdated()
        {
            base.OnUpdated();
        }

        #region properties
        private BlurEffect ScaledEffect { get; set; }
        #endregion
    }
}
