/*
 * Holds the settings for drawing an item with a blend mode: the mode itself, whether a mask is
 * required, a media viewport and a media image source. Static mappings tie each mode to a shader
 * effect type and to the mask flag. A background brush is chosen from the same mode set, and a
 * viewport is derived by scaling the owner item's bounds from the full media size to a given image
 * size.
 */
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Spatial;
using OblaRo.Windows.Shaders;

using System;
using System.Windows.Media;
using OblaRo.Controls;
using Brush = System.Windows.Media.Brush;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace OblaRo.Windows.Controls
{
    public sealed class BlendModeRenderer : EffectRendererBase
    {
        #region fields

        /// <summary>
        /// Backing field for MediaImageSource; writes go through SetPropertyValue.
        /// </summary>
        private ImageSource _mediaImageSource;

        #endregion

        #region constructors

        public BlendModeRenderer(BlendMode blendMode, CanvasDrawingVisual owner)
            : base(owner)
        {
            this.BlendMode = blendMode;
            // Only the nine modes listed in IsMasked need a mask; Darken and Multiply have shaders
            // but are unmasked.
            this.IsMaskRequired = IsMasked(blendMode);
        }

        private Viewport GetCurrentViewport(Size imageSize)
        {
            // The scale is the image size over the full media size, so for an image half the full
            // size the item bounds are halved.
            var scale = (imageSize / MediaViewport.FullSize).ToVector();
            // With zero overscan, Expand leaves the scaled bounds as they are.
            int overscan = 0;
            var extent = Owner.Item.Bounds
                              .Scale(scale)
                              .Expand(overscan);
            return new Viewport(imageSize)
            {
                Bounds = extent
            };
        }
        #endregion

        private Brush CreateBackgroundBrush()
        {
            // Black is chosen for the same nine modes that require a mask; every other mode gets
            // no brush.
            var color = this.BlendMode switch
            {
                BlendMode.ColorBurn or
                BlendMode.ColorDodge or
                BlendMode.Difference or
                BlendMode.Exclusion or
                BlendMode.HardLight or
                BlendMode.Lighten or
                BlendMode.Overlay or
                BlendMode.Screen or
                BlendMode.SoftLight
                => Colors.Black,
                _ => (System.Windows.Media.Color?)null,
            };

            if(color == null)
                return null;

            var bg = this.Target.Background;
            // The target's current brush is returned when it is already solid in the wanted color,
            // so no new brush is made.
            if(bg is SolidColorBrush scb && scb.Color == color.Value)
                return bg;

            var bgBrush = new SolidColorBrush(color.Value);
            // A frozen brush is immutable, which lets WPF share it across threads and skip change
            // tracking.
            if(bgBrush.CanFreeze)
                bgBrush.Freeze();

            return bgBrush;
        }

        /// <summary>
        /// Modes not listed here give null, so the caller has no shader type for them.
        /// </summary>
        private static Type GetShaderType(BlendMode mode) => mode switch
        {
            BlendMode.ColorBurn => typeof(ColorBurnShaderEffect),
            BlendMode.ColorDodge => typeof(ColorDodgeShaderEffect),
            BlendMode.Darken => typeof(DarkenShaderEffect),
            BlendMode.Difference => typeof(DifferenceShaderEffect),
            BlendMode.Exclusion => typeof(ExclusionShaderEffect),
            BlendMode.HardLight => typeof(HardLightShaderEffect),
            BlendMode.Lighten => typeof(LightenShaderEffect),
            BlendMode.Multiply => typeof(MultiplyShaderEffect),
            BlendMode.Overlay => typeof(OverlayShaderEffect),
            BlendMode.Screen => typeof(ScreenShaderEffect),
            BlendMode.SoftLight => typeof(SoftLightShaderEffect),
            _ => null,
        };
        private static bool IsMasked(BlendMode mode) => mode switch
        {
            BlendMode.ColorBurn or
            BlendMode.ColorDodge or
            BlendMode.Difference or
            BlendMode.Exclusion or
            BlendMode.HardLight or
            BlendMode.Lighten or
            BlendMode.Overlay or
            BlendMode.Screen or
            BlendMode.SoftLight
            => true,

            _ => false,
        };


        #region properties
        /// <summary>
        /// Its FullSize is the reference that GetCurrentViewport divides image sizes by.
        /// </summary>
        public Viewport MediaViewport { get; } = new Viewport();
        public ImageSource MediaImageSource
        {
            get => _mediaImageSource;
            set => this.SetPropertyValue(ref _mediaImageSource, value);
        }
        /// <summary>
        /// Hides the base Target with a cast, so reading it throws InvalidCastException if the base
        /// target is another visual type.
        /// </summary>
        private new OwnedDrawingVisual Target
        {
            get => (OwnedDrawingVisual)base.Target;
            set => base.Target = value;
        }
        public BlendMode BlendMode { get; }
        #endregion
    }
}
