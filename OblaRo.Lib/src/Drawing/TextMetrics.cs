/*
 * An abstract holder for measured text, where subclasses report the natural size of the text and
 * where it is placed and scaled. SetBounds derives a scale-and-translate matrix from natural space
 * to placed space. Transform exposes that same matrix instance, so it reflects later SetBounds
 * calls.
 */
using OblaRo.Extensions;
using OblaRo.Spatial;
using ITextFormat = OblaRo.Graphics.Text.ITextFormat;

namespace OblaRo.Drawing
{
    public abstract class TextMetrics
    {
        private readonly ScaleTranslateMatrix _transform;

        protected TextMetrics(string text, ITextFormat format)
        {
            Text = text;
            Format = format;

            _transform = new ScaleTranslateMatrix();
        }

        public override string ToString()
        {
            return this.ToDiagnostic(Bounds, Format, Text);
        }

        protected void SetBounds(Point position, Size naturalSize)
        {
            SetBounds(position, naturalSize, naturalSize);
        }

        protected void SetBounds(Point position, Size naturalSize, Size scaledSize)
        {
            NaturalSize = naturalSize;
            Bounds = new Extent(position, scaledSize);

            // Scale is the scaled size divided by the natural size on each axis. Natural 100 by 20
            // shown at 200 by 40 from (5, 5) gives scale (2, 2) and translation (5, 5). The
            // two-argument overload gives scale 1.
            _transform.Scale = (Vector)(scaledSize / naturalSize);
            _transform.Translate = position.ToVector();
        }

        public float NaturalLineHeight { get; protected set; }

        public Extent NaturalGlyphBounds { get; protected set; }

        public float NaturalBaseline { get; protected set; }

        public Size NaturalSize { get; private set; }

        public Extent Bounds { get; private set; }

        public IScaleTranslateMatrix Transform => _transform;

        public ITextFormat Format { get; }

        public string Text { get; }
    }
}
