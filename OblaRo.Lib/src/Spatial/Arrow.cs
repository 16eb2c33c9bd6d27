/*
 * Describes arrows as lines with a configurable head and turns them into fillable outlines.
 * Arrowhead is an immutable set of four scale factors, and TryParse reads its text form back in
 * the order ToString writes it. Arrow adds that head to Line and registers it as a serializable
 * field after the base fields. ToOutline derives a polygon from the endpoints, a stroke thickness
 * and the head settings.
 */
using System;
using System.Globalization;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;

namespace OblaRo.Spatial
{
    public readonly struct Arrowhead
    {
        /// <summary>
        /// Parameter order is width, length, indent, maximum length, which matches both the text
        /// form and Default's arguments.
        /// </summary>
        public Arrowhead(float widthScale, float lengthScale, float indent, float maxLengthPercent)
        {
            IndentRatio = indent;
            WidthScale = widthScale;
            LengthScale = lengthScale;
            MaxLengthPercent = maxLengthPercent;
        }

        public override string ToString()
        {
            return $"{WidthScale.ToStringInvariant()}x{LengthScale.ToStringInvariant()} " +
                   $"{IndentRatio.ToStringInvariant()} {MaxLengthPercent.ToStringInvariant()}";
        }

        public static bool TryParse(string s, out Arrowhead value)
        {
            // Accepts spaces, commas or 'x' as separators, so the "2x4 0.2 0.4" form written by
            // ToString gives four fields.
            var fields = s?.Split(' ', ',', 'x');
            // There must be exactly four fields. A null string, a missing field or a doubled
            // separator, which yields an empty field, falls through to Default.
            if (fields?.Length == 4 && float.TryParse(fields[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var widthScale) &&
                float.TryParse(fields[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var lengthScale) &&
                float.TryParse(fields[2], NumberStyles.Any, CultureInfo.InvariantCulture, out var indent) &&
                float.TryParse(fields[3], NumberStyles.Any, CultureInfo.InvariantCulture, out var maxLengthPercent))
            {
                value = new Arrowhead(widthScale, lengthScale, indent, maxLengthPercent);
                return true;
            }

            value = Default;
            return false;
        }

        /// <summary>
        /// In ToOutline the 2 and 4 multiply the stroke thickness, while 0.2 and 0.4 are fractions.
        /// </summary>
        public static Arrowhead Default => new Arrowhead(2, 4, 0.2f, 0.4f);

        public float IndentRatio { get; }

        public float WidthScale { get; }

        public float LengthScale { get; }

        public float MaxLengthPercent { get; }
    }

    public class Arrow : Line
    {
        private Arrowhead _arrowhead;

        public Arrow() : this(new Point(), new Point())
        {
        }

        public Arrow(Point head, Point tail) : base(head, tail)
        {
            Arrowhead = Arrowhead.Default;
        }

        public override Shape CloneEmpty()
        {
            return new Arrow();
        }

        /// <summary>
        /// Translates the arrow into a Freeform Shape by building a polygon that emulates the path
        /// of the arrow from the head to the tail points. The returned shape is meant to be filled.
        /// </summary>
        public FreeformShape ToOutline(float strokeThickness)
        {
            // Returns before the division by magnitude below.
            if (IsEmpty)
            {
                return new Polygon();
            }

            var arrowHead = Arrowhead;
            var line = ToVector();
            var magnitude = line.Length;
            var unitVec = new Vector(line.X / magnitude, line.Y / magnitude);
            var perpVec = new Vector(-unitVec.Y, unitVec.X);

            // Scales below 1 are raised to 1, so the head is never smaller than the stroke
            // thickness in either direction.
            var headLength = strokeThickness * Math.Max(1, arrowHead.LengthScale);
            var headWidth = strokeThickness * Math.Max(1, arrowHead.WidthScale);
            var maxDistLength = magnitude * Math.Min(1, arrowHead.MaxLengthPercent);
            // Example with thickness 2 and Default on a line of length 10: the head would be 8
            // long and 4 wide, but the cap is 10 × 0.4 = 4. The width therefore scales by 4/8 to
            // 2, and the length becomes 4.
            if (maxDistLength < headLength)
            {
                // adjust the target width to reflect the reduced head length
                headWidth *= maxDistLength / headLength;
                headLength = maxDistLength;
            }

            var right = perpVec * headWidth;
            var up = unitVec * headLength;
            // The notch at the back of the head sits at (1 − IndentRatio) of the head length; with
            // the numbers above that is 0.8 × 4 = 3.2 along the line.
            var indent = up * (1 - arrowHead.IndentRatio);

            // Vertices run from the tip to one barb, to the notch, out to Tail, back to the notch,
            // then to the other barb. Each barb lies headWidth to one side, so the head's base
            // spans twice headWidth.
            return new Polygon(new[]
            {
                Head,
                Head + up + right,
                Head + indent,
                Head + indent,
                Tail,
                Tail,
                Head + indent,
                Head + indent,
                Head + up - right,
            }.AsReadOnlyArray());
        }

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);
            // The setter assigns through the Arrowhead property, so deserialized values take the
            // same notification path as direct assignment.
            fields.ForType<Arrow>().Add(nameof(Arrowhead), r => r.Arrowhead, (r, v) => r.Arrowhead = v);
        }

        public Arrowhead Arrowhead
        {
            get => _arrowhead;
            set => Notifier.SetProperty(ref _arrowhead, value);
        }
    }
}
