/*
 * Measures text with WPF and exposes its outline as a Geometry that is built on first access. The
 * public constructors differ only in position and in an optional scaled size or scale vector, and
 * each forwards to a six-argument constructor with the unused option null.
 */
using OblaRo.Drawing;
using OblaRo.Spatial;
using System;
using System.Windows.Media;
using ITextFormat = OblaRo.Graphics.Text.ITextFormat;

namespace OblaRo.Windows.Media
{
    public partial class WpfTextMetrics : TextMetrics
    {
        /// <summary>
        /// Backs Geometry, so the outline is computed at most once, on the first read.
        /// </summary>
        private readonly Lazy<Geometry> _geometry;

        public WpfTextMetrics(string text, ITextFormat format, double pixelsPerDip = 1.0) :
            this(text, format, Point.Origin, null, null, pixelsPerDip)
        {
        }

        public WpfTextMetrics(string text, ITextFormat format, Point position, double pixelsPerDip = 1.0) :
            this(text, format, position, null, null, pixelsPerDip)
        {
        }

        /// <summary>
        /// The cast to Size? selects the nullable-size constructor and passes a null scale, so
        /// scaled size and scale are never both set through these overloads.
        /// </summary>
        public WpfTextMetrics(string text, ITextFormat format, Point position, Size scaledSize, double pixelsPerDip = 1.0) :
            this(text, format, position, (Size?)scaledSize, null, pixelsPerDip)
        {
        }

        public WpfTextMetrics(string text, ITextFormat format, Point position, Vector scale, double pixelsPerDip = 1.0) :
            this(text, format, position, null, scale, pixelsPerDip)
        {
        }

        private FormattedText FormattedText { get; set; }

        public Geometry Geometry => _geometry.Value;

        private Geometry InitializeGeometry()
        {
            return BuildGeometry();
        }
    }
}
