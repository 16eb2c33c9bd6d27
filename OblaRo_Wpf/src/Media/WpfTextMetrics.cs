/*
 * Measures text with WPF FormattedText for the base TextMetrics. It takes the line height, the
 * baseline, and ink bounds built from the overhang values. The natural size is kept at no less
 * than one unit each way, and the scale comes from a target size, an explicit scale, or 1. Natural
 * and scaled bounds go to SetBounds. The public constructors all delegate to one private
 * constructor, and the glyph outline geometry is built lazily on first use and transformed by the
 * base Transform.
 */
using System;
using WM = System.Windows.Media;
using WD = System.Windows.Media;
using SD = System.Drawing;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Spatial;
using ITextFormat = OblaRo.Graphics.Text.ITextFormat;

namespace OblaRo.Media
{
    public class WpfTextMetrics : TextMetrics
    {
        /// <summary>
        /// Lazy, so the outline is built only when Geometry is first read, and that single result
        /// is reused afterwards.
        /// </summary>
        private readonly Lazy<WM.Geometry?> _geometry;

        /// <summary>
        /// Places the text at the origin, unscaled.
        /// </summary>
        public WpfTextMetrics(
            string text,
            ITextFormat format,
            double pixelsPerDip = 1)
                : this(
                    text,
                    format,
                    Point.Origin,
                    null,
                    null,
                    pixelsPerDip)
        {
        }

        public WpfTextMetrics(
            string text,
            ITextFormat format,
            Point position,
            double pixelsPerDip = 1)
                : this(
                    text,
                    format,
                    position,
                    null,
                    null,
                    pixelsPerDip)
        {
        }

        /// <summary>
        /// Stretches the text to fill scaledSize, which can change its proportions.
        /// </summary>
        public WpfTextMetrics(
            string text,
            ITextFormat format,
            Point position,
            Size scaledSize,
            double pixelsPerDip = 1)
                : this(
                    text,
                    format,
                    position,
                    scaledSize,
                    null,
                    pixelsPerDip)
        {
        }

        /// <summary>
        /// Scales the natural size by the given factors.
        /// </summary>
        public WpfTextMetrics(
            string text,
            ITextFormat format,
            Point position,
            Vector scale,
            double pixelsPerDip = 1)
                : this(
                    text,
                    format,
                    position,
                    null,
                    scale,
                    pixelsPerDip)
        {
        }

        private WpfTextMetrics(
            string text,
            ITextFormat format,
            Point position,
            Size? scaledSize = null,
            Vector? scale = null,
            double pixelsPerDip = 1)
                : base(text, format)
        {
            // Null text is measured as the empty string.
            text = text ?? String.Empty;

            var formatted = WpfExtensions.FormatText(format, text, pixelsPerDip);
            var hasLineHeight = formatted.LineHeight > 0;
            this.FormattedText = formatted;
            // If the formatted text has no LineHeight set, its full height serves as the line
            // height.
            this.NaturalLineHeight = hasLineHeight ? ((float)formatted.LineHeight) : (float)formatted.Height;
            this.NaturalBaseline = (float)formatted.Baseline;
            var (normalizedNaturalWidth, normalizedNaturalHeight) = ((float)formatted.WidthIncludingTrailingWhitespace, (float)formatted.Height);

            // Compute overhand
            var inkLeft = -((float)formatted.OverhangLeading);
            var inkBottom = (float)(formatted.Height + formatted.OverhangAfter);
            var inkTop = inkBottom - ((float)formatted.Extent);
            var inkRight = normalizedNaturalWidth - ((float)formatted.OverhangTrailing);
            // A negative ink width or height is clamped to zero.
            var inkWidth = Math.Max(0, inkRight - inkLeft);
            var inkHeight = Math.Max(0, inkBottom - inkTop);
            this.NaturalGlyphBounds = new Extent(
                inkLeft,
                inkTop,
                inkWidth,
                inkHeight);

            // Empty text would measure zero wide; clamping to 1 keeps the scaledSize / naturalSize
            // division below from dividing by zero.
            if (normalizedNaturalWidth < 1)
            {
                normalizedNaturalWidth = 1;
            }
            if (normalizedNaturalHeight < 1)
            {
                normalizedNaturalHeight = 1;
            }
            var naturalSize = new Size(
                normalizedNaturalWidth,
                normalizedNaturalHeight);
            // scaledSize takes priority over scale, and with neither the scale is 1. A scaledSize
            // of 100×40 over a natural 50×20 gives a scale of (2, 2).
            var naturalScale = scaledSize.HasValue ?
                (scaledSize.Value / naturalSize).ToVector() :
                scale ?? new Vector(1);
            // With only a scale given, the scaled bounds are the natural size times that scale.
            var scaledBounds = scaledSize ?? naturalSize * naturalScale;
            this.SetBounds(position, naturalSize, scaledBounds);
            _geometry = new Lazy<WM.Geometry?>(()=>
            {
                return this.BuildGeometry();
            });
        }

        private WM.Geometry? BuildGeometry()
        {
            var position = Point.Origin;
            // The outline is built at the origin, and the placement and scaling come from the
            // transform applied below.
            var geom = this.FormattedText.BuildGeometry(position.ToWpfPoint());
            // The shared Geometry.Empty is returned as it is and never gets a transform.
            if (!Object.ReferenceEquals(geom, WM.Geometry.Empty))
            {
                // The formatted text builds the result in screen coordinates relative to
                // p0, so we we need the complete transform.
                var xform = this.Transform.ToWpfTransform();

                geom.Transform = xform;
                // The geometry is frozen only when WPF allows it, and frozen it cannot change.
                if (geom.CanFreeze)
                {
                    geom.Freeze();
                }
            }
            return geom;
        }

        private WM.FormattedText FormattedText { get; set; }
        /// <summary>
        /// The first read builds the geometry, so it reflects the Transform at that moment; later
        /// reads return the same object.
        /// </summary>
        public WM.Geometry? Geometry => _geometry.Value;
    }
}
