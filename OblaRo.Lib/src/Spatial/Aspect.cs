using System.Globalization;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;

namespace OblaRo.Spatial
{
    /// <summary>
    /// Represents an aspect ratio and provides various utility members. Aspect is measured in width:height (i.e. 2:1).
    /// </summary>
    public readonly struct Aspect : IEquatable<Aspect>, IEquivalence, IComparable, IComparable<Aspect>
    {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="Aspect"/> struct.
        /// </summary>
        /// <param name="size">The size which should be used to construct the aspect.</param>
        public Aspect(Size size) :
            this(size.Width, size.Height)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Aspect"/> class.
        /// </summary>
        /// <param name="ratio">The ratio of width to height, which is calculated from a width of one unit.</param>
        public Aspect(float ratio) :
            this(ratio, 1.0f)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Aspect"/> struct.
        /// </summary>
        /// <param name="horizontalDimension">The horizontal dimension.</param>
        /// <param name="verticalDimension">The vertical dimension.</param>
        public Aspect(float horizontalDimension, float verticalDimension)
        {
            // Both dimensions must be finite. Sign is dropped next, so -16:9 and 16:-9 both become
            // 16:9.
            Guard.IsNotNanOrInfinity(horizontalDimension, nameof(horizontalDimension));
            Guard.IsNotNanOrInfinity(verticalDimension, nameof(verticalDimension));

            horizontalDimension = Math.Abs(horizontalDimension);
            verticalDimension = Math.Abs(verticalDimension);

            // Every constructed value is non-empty, even 0:0. Only default(Aspect), which is
            // Empty, has this flag false.
            _isNotEmpty = true;

            // Equal dimensions, including 0:0 and 5:5, collapse to exactly 1:1. That makes Ratio
            // exactly 1 and prints "1:1" rather than "5:5".
            if(horizontalDimension.IsEquivalent(verticalDimension))
            {
                Height = Width = Ratio = 1.0f;
                return;
            }
            // 1,000,000:1 aspect ratios are probably wrong and we don't support any aspect ratios less than Tolerance.DefaultOffset.Value
            Height = Math.Max(Tolerance.DefaultOffset.Value, verticalDimension);
            // Flooring both sides at Tolerance.DefaultOffset.Value keeps the division below
            // finite. For example, 16:0 gets that floor as its height instead of dividing by zero.
            Width = Math.Max(Tolerance.DefaultOffset.Value, horizontalDimension);
            // because of the above, this should never be NaN/Infinity
            Ratio = Width / Height;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Swaps the portrait and landscape of this instance of aspect.
        /// </summary>
        /// <returns></returns>
        public Aspect Transpose()
        {
            // Going back through the constructor reapplies the sign and floor rules. Ratio becomes
            // the reciprocal, so 16:9 turns into 9:16.
            return new Aspect(Height, Width);
        }

        /// <summary>
        /// Serves as a hash function for a particular type, suitable for use in hashing algorithms and data structures like a hash table.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="Aspect"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // Hashes only Ratio, matching Equals, which compares Ratio exactly. So 2:1 and 4:2
            // hash alike.
            if(IsEmpty) return 0.GetHashCode();
            return Ratio.GetHashCode() * 157609;
        }

        /// <summary>
        /// Empty sorts before every non-empty aspect. Non-empty aspects order by Ratio, so portrait
        /// shapes come before landscape ones.
        /// </summary>
        public int CompareTo(Aspect other)
        {
            if(IsEmpty && other.IsEmpty) return 0;
            if(!IsEmpty && other.IsEmpty) return 1;
            if(IsEmpty && !other.IsEmpty) return -1;

            return Comparer<float>.Default.Compare(Ratio, other.Ratio);
        }

        public override string ToString()
        {
            // "Full" is the text TryParse maps back to Empty, so an empty aspect round-trips.
            if(IsEmpty) return "Full";

            // Dimensions within 0.001 of a whole number print without decimals. So 16:9 prints
            // "16:9" and 2.39:1 prints "2.39:1".
            Tolerance tolerance = Tolerance.Offset(0.001f);

            float roundedWidth = Width.Round(0);
            float roundedHeight = Height.Round(0);

            string horizontal = (tolerance.AreWithinTolerance(Width, roundedWidth)) ? ((int) roundedWidth).ToString("D0") : Width.ToStringInvariant();
            string vertical = (tolerance.AreWithinTolerance(Height, roundedHeight)) ? ((int) roundedHeight).ToString("D0") : Height.ToStringInvariant();

            return horizontal + ":" + vertical;
        }

        /// <summary>
        /// Width follows from the ratio. For example, 16:9 at height 90 gives a 160 x 90 size.
        /// </summary>
        public Size ToSize(float height)
        {
            return new Size(Ratio * height, height);
        }

        public bool Equals(Aspect other)
        {
            // Equality is exact on Ratio only, so 2:1 == 4:2 even though Width and Height differ.
            // IsEquivalent is the tolerant comparison.
            return CompareTo(other) == 0;
        }

        public int CompareTo(object obj)
        {
            if(obj is Aspect aspect)
            {
                return CompareTo(aspect);
            }
            // Any non-Aspect argument, including null, makes this instance sort after it.
            return 1;
        }

        public static int Compare(Aspect left, Aspect right)
        {
            return left.CompareTo(right);
        }

        public override bool Equals(object? obj)
        {
            if(obj is Aspect otherAspect)
            {
                return Equals(otherAspect);
            }

            return false;
        }

        bool IEquivalence.IsEquivalent(object other)
        {
            if(other is Aspect aspect)
            {
                return IsEquivalent(aspect);
            }

            return false;
        }

        bool IEquivalence.IsEquivalent(object other, Tolerance tolerance)
        {
            if(other is Aspect aspect)
            {
                return IsEquivalent(aspect, tolerance);
            }
            return false;
        }

        /// <summary>
        /// Determines whether this instance is equivalent to the other object, comparing their properties rather than identities.
        /// </summary>
        /// <param name="other">The other object.</param>
        /// <returns></returns>
        public bool IsEquivalent(Aspect other)
        {
            // The default tolerance is an offset of 0.01 on Ratio.
            return IsEquivalent(other, Tolerance.Offset(0.01f));
        }

        /// <summary>
        /// Determines whether this instance is equivalent to the other object, comparing their properties rather than identities.
        /// </summary>
        /// <param name="other">The other object.</param>
        /// <param name="tolerance">The tolerance.</param>
        /// <returns></returns>
        public bool IsEquivalent(Aspect other, Tolerance tolerance)
        {
            // Both sides must be empty or both non-empty. Two empties match because their Ratio is
            // 0.
            return (IsEmpty == other.IsEmpty) && (Ratio.IsEquivalent(other.Ratio, tolerance));
        }

        /// <summary>
        /// Attempts to parse an Aspect from a string.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <param name="aspect">The aspect.</param>
        /// <returns></returns>
        public static bool TryParse(string input, out Aspect aspect)
        {
            aspect = default;
            if(string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            // A case-insensitive "Full" succeeds and leaves aspect as default, which is Empty.
            if(string.Compare(input, "Full", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }

            // The "w:h" form needs exactly two parts, so "16:9:1" fails. Both parts use the
            // invariant culture, matching ToString.
            if(input.Contains(':'))
            {
                string[] components = input.Split(':');
                if(components.Length != 2)
                {
                    return false;
                }

                if((!float.TryParse(components[0], NumberStyles.Any, CultureInfo.InvariantCulture, out float floatWidth)) ||
                    (!float.TryParse(components[1], NumberStyles.Any, CultureInfo.InvariantCulture, out float floatHeight)))
                {
                    return false;
                }

                aspect = new Aspect(floatWidth, floatHeight);
                return true;
            }

            // A single number is read as width with height 1. It uses the current culture and
            // default styles, unlike the "w:h" branch.
            if(float.TryParse(input, out float floatRatio))
            {
                aspect = new Aspect(floatRatio);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the width caption for this instance of aspect.
        /// </summary>
        /// <returns></returns>
        private string GetWidthCaption()
        {
            if(IsEmpty) return "Full";
            // Each preset ratio is distinct under the 0.01 tolerance, so a scaled preset still
            // gets its preset caption. 32:18 matches 16:9 and reads "16". Any other ratio falls
            // back to Width with up to three decimals, so Golden reads "1.618".
            return (IsEquivalent(Ratio2x3)) ? "2" :
                   (IsEquivalent(Ratio3x2) || IsEquivalent(Ratio3x4)) ? "3" :
                   (IsEquivalent(Ratio4x3) || IsEquivalent(Ratio4x5)) ? "4" :
                   (IsEquivalent(Ratio5x4)) ? "5" :
                   (IsEquivalent(Ratio9x16)) ? "9" :
                   (IsEquivalent(Ratio10x16)) ? "10" :
                   (IsEquivalent(Ratio16x9) || IsEquivalent(Ratio16x10)) ? "16" : $"{Width:0.###}";
        }

        /// <summary>
        /// Gets the height caption for this instance of aspect.
        /// </summary>
        /// <returns></returns>
        private string GetHeightCaption()
        {
            // Mirrors GetWidthCaption. Every preset listed there must appear here too, or Name
            // would pair a preset width with a raw height.
            if(IsEmpty) return "Full";
            return (IsEquivalent(Ratio3x2)) ? "2" :
                   (IsEquivalent(Ratio4x3) || IsEquivalent(Ratio2x3)) ? "3" :
                   (IsEquivalent(Ratio3x4) || IsEquivalent(Ratio5x4)) ? "4" :
                   (IsEquivalent(Ratio4x5)) ? "5" :
                   (IsEquivalent(Ratio16x9)) ? "9" :
                   (IsEquivalent(Ratio16x10)) ? "10" :
                   (IsEquivalent(Ratio9x16) || IsEquivalent(Ratio10x16)) ? "16" : $"{Height:0.###}";
        }
        #endregion

        #region Operators
        // ============
        // Comparisons
        // ============
        public static bool operator ==(Aspect left, Aspect right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Aspect left, Aspect right)
        {
            return !(left == right);
        }

        public static bool operator <(Aspect left, Aspect right)
        {
            return Compare(left, right) < 0;
        }

        public static bool operator >(Aspect left, Aspect right)
        {
            return Compare(left, right) > 0;
        }

        public static bool operator <=(Aspect left, Aspect right)
        {
            return Compare(left, right) <= 0;
        }

        public static bool operator >=(Aspect left, Aspect right)
        {
            return Compare(left, right) >= 0;
        }

        // ===========
        // Arithmetic
        // ===========
        public static Aspect operator /(float left, Aspect right)
        {
            // Dividing a scalar by each side inverts the ratio. For example, 1 / (16:9) has ratio
            // 9/16. A left value of 0 gives 0:0, which collapses to 1:1.
            return new Aspect(left / right.Width, left / right.Height);
        }

        public static Aspect operator /(Aspect left, float right)
        {
            // Scaling both sides by the same factor keeps Ratio. For example, 16:9 / 2 is 8:4.5.
            Guard.AreNotEqual(right, 0.0f, nameof(right));
            return new Aspect(left.Width / right, left.Height / right);
        }

        public static Aspect operator *(float left, Aspect right)
        {
            // A negative factor loses its sign in the constructor. A factor of 0 yields 1:1.
            return new Aspect(left * right.Width, left * right.Height);
        }

        public static Aspect operator *(Aspect left, float right)
        {
            return new Aspect(left.Width * right, left.Height * right);
        }

        public static Aspect operator *(Aspect left, Aspect right)
        {
            // Multiplies component-wise. For example, 16:9 * 2:1 = 32:9, with ratio 32/9.
            return new Aspect(left.Width * right.Width, left.Height * right.Height);
        }

        // ============
        // Explicit
        // ============
        public static explicit operator Vector(Aspect aspect)
        {
            // Uses the stored Width and Height, not a normalized pair. Empty converts to 0,0.
            return new Vector(aspect.Width, aspect.Height);
        }

        /// <summary>
        /// As with Vector, the stored dimensions pass through unchanged, so 4:2 gives a 4 x 2 size,
        /// not 2 x 1.
        /// </summary>
        public static explicit operator Size(Aspect aspect)
        {
            return new Size(aspect.Width, aspect.Height);
        }
        #endregion

        #region Statics
        /// <summary>
        /// Gets an empty <see cref="Aspect"/>.
        /// </summary>
        /// <value>The empty.</value>
        /// <remarks>
        /// An empty Aspect has an aspect ratio of 0:0 and the <see cref="IsEmpty"/> property will return true.
        /// </remarks>
        public static Aspect Empty => default;

        /// <summary>
        /// Gets a <see cref="Aspect"/> with an aspect ratio of 1:1.
        /// </summary>
        /// <value>The square.</value>
        public static Aspect Ratio1x1 => new Aspect(1.0f, 1.0f);

        /// <summary>
        /// Gets a <see cref="Aspect"/> with an aspect ratio of 2:3.
        /// </summary>
        /// <value>The best.</value>
        public static Aspect Ratio2x3 => new Aspect(2.0f, 3.0f);

        /// <summary>
        /// Gets a <see cref="Aspect"/> with an aspect ratio of 3:2.
        /// </summary>
        /// <value>The best.</value>
        public static Aspect Ratio3x2 => new Aspect(3.0f, 2.0f);

        /// <summary>
        /// Gets a <see cref="Aspect"/> with an aspect ratio of 3:4.
        /// </summary>
        /// <value>The best.</value>
        public static Aspect Ratio3x4 => new Aspect(3.0f, 4.0f);

        /// <summary>
        /// Gets a <see cref="Aspect"/> with an aspect ratio of 4:3.
        /// </summary>
        /// <value>The best.</value>
        public static Aspect Ratio4x3 => new Aspect(4.0f, 3.0f);

        /// <summary>
        /// Gets a <see cref="Aspect"/> with an aspect ratio of 4:5.
        /// </summary>
        /// <value>The best.</value>
        public static Aspect Ratio4x5 => new Aspect(4.0f, 5.0f);

        /// <summary>
        /// Gets a <see cref="Aspect"/> with an aspect ratio of 5:4.
        /// </summary>
        /// <value>The best.</value>
        public static Aspect Ratio5x4 => new Aspect(5.0f, 4.0f);

        /// <summary>
        /// Gets a <see cref="Aspect"/> with an aspect ratio of 5:3.
        /// </summary>
        /// <value>The best.</value>
        public static Aspect Ratio5x3 => new Aspect(5.0f, 3.0f);

        /// <summary>
        /// Gets a <see cref="Aspect"/> with an aspect ratio of 9:16.
        /// </summary>
        /// <value>The best.</value>
        public static Aspect Ratio9x16 => new Aspect(9.0f, 16.0f);

        /// <summary>
        /// Gets a <see cref="Aspect"/> with an aspect ratio of 16:9.
        /// </summary>
        /// <value>The best.</value>
        public static Aspect Ratio16x9 => new Aspect(16.0f, 9.0f);

        /// <summary>
        /// Gets a <see cref="Aspect"/> with an aspect ratio of 16:10.
        /// </summary>
        /// <value>The best.</value>
        public static Aspect Ratio16x10 => new Aspect(16.0f, 10.0f);

        public static Aspect Ratio17x9 => new Aspect(17.0f, 9.0f);

        public static Aspect Ratio21x9 => new Aspect(21.0f, 9.0f);

        public static Aspect Ratio10x16 => new Aspect(10.0f, 16.0f);

        public static Aspect LegalPortrait => new Aspect(8.5f, 14.0f);
        public static Aspect LegalLandscape => new Aspect(14.0f, 8.5f);
        public static Aspect LetterPortrait => new Aspect(8.5f, 11.0f);
        public static Aspect LetterLandscape => new Aspect(11.0f, 8.5f);
        public static Aspect TabloidPortrait => new Aspect(11.0f, 17.0f);
        public static Aspect TabloidLandscape => new Aspect(17.0f, 11.0f);

        public static Aspect Anamorphic => new Aspect(2.39f, 1.0f);
        public static Aspect Cinema => new Aspect(1.85f, 1.0f);
        public static Aspect CircleVision360 => new Aspect(12.0f, 1.0f);
        public static Aspect Golden => new Aspect(1.618f, 1.0f);
        public static Aspect Imax => new Aspect(1.43f, 1.0f);
        public static Aspect Movietone => new Aspect(19.0f, 16.0f);
        public static Aspect Polyvision => new Aspect(4.0f, 1.0f);
        /// <summary>
        /// Square and the other aliases return the same values as the numbered presets, so they
        /// compare equal to them.
        /// </summary>
        public static Aspect Square => Ratio1x1;
        public static Aspect Standard => Ratio4x3;
        public static Aspect SuperUltraWide => new Aspect(3.6f, 1.0f);
        public static Aspect UltraPanavision70 => new Aspect(2.76f, 1.0f);
        public static Aspect Ultrawide => Ratio21x9;
        public static Aspect Univisium => new Aspect(2.0f, 1.0f);
        public static Aspect Widescreen => Ratio16x9;
        #endregion

        #region Instance Properties
        /// <summary>
        /// Gets a value indicating whether this instance is portrait, and height is greater than or equal to width.
        /// </summary>
        /// <value><c>true</c> if this instance is portrait; otherwise, <c>false</c>.</value>
        public bool IsPortrait => Width <= Height;

        /// <summary>
        /// Gets a value indicating whether this instance is landscape.
        /// </summary>
        /// <value><c>true</c> if this instance is landscape; otherwise, <c>false</c>.</value>
        /// <remarks>
        /// If <see cref="IsEmpty"/> is true, IsLandscape will return false.
        /// </remarks>
        public bool IsLandscape => Width > Height;

        /// <summary>
        /// Gets a value indicating whether the extent is empty. An empty value means it has no area, not that it's simply a 0:0 aspect ratio.
        /// </summary>
        public bool IsEmpty => !_isNotEmpty;

        /// <summary>
        /// This is 0 only for Empty. Otherwise it is a positive finite Width / Height.
        /// </summary>
        public float Ratio { get; }

        /// <summary>
        /// Width holds the absolute value, floored at the tolerance offset, and is 1 when both
        /// dimensions were equal.
        /// </summary>
        public float Width { get; }

        public float Height { get; }

        /// <summary>
        /// Reads as "16 x 9" for presets, falls back to raw dimensions otherwise, and reads "Full"
        /// when empty.
        /// </summary>
        public string Name => (IsEmpty) ? "Full" : WidthCaption + " x " + HeightCaption;

        /// <summary>
        /// Gets the caption of the width dimension.
        /// </summary>
        public string WidthCaption => GetWidthCaption();

        /// <summary>
        /// Gets the caption of the height dimension.
        /// </summary>
        public string HeightCaption => GetHeightCaption();
        #endregion

        #region Instance Fields
        /// <summary>
        /// Stored as "not empty" so that default(Aspect) comes out empty without any constructor
        /// running.
        /// </summary>
        readonly bool _isNotEmpty;
        #endregion
    }
}
