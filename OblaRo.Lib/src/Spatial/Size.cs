using System;
using System.Diagnostics.Contracts;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DrawingSize = System.Drawing.Size;
using OblaRo.Extensions;

namespace OblaRo.Spatial
{
	/// <summary>
	/// Represents a <seealso cref="int"/> based two-dimensional size.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public readonly struct SizeI : IEquivalence
	{
		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="SizeI"/> structure using the same value for width and height.
		/// </summary>
		/// <param name="widthAndHeight">The default value to use for both width and height.</param>
		public SizeI(int widthAndHeight) : this(widthAndHeight, widthAndHeight) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="SizeI"/> structure using the specified width and height.
		/// </summary>
		/// <param name="width">The width for the directly horizontal component.</param>
		/// <param name="height">The height for the directly vertical component.</param>
		public SizeI(int width, int height)
		{
			// For int values this guard cannot fail. Only the non-negative checks below can reject
			// input.
			Guard.IsNotNanOrInfinity(width);
			Guard.IsNotNanOrInfinity(height);
			Guard.IsNonNegative(width);
			Guard.IsNonNegative(height);
			Width = width;
			Height = height;
		}
		#endregion

		#region Methods
		/// <summary>
		/// Transposes this instance.
		/// </summary>
		/// <returns></returns>
		public SizeI Transpose() => new SizeI(Height, Width);

		[Pure]
		public SizeI Transform(ITransform matrix)
		{
			// The size is transformed in float form and converted back with ToInt32, so fractional
			// results are converted to whole numbers.
			return matrix.Transform(ToSize()).ToSizeI();
		}

		/// <inheritdoc />
		public override string ToString() => $"{Width}x{Height}";

		/// <summary>
		/// To the diagnostic string.
		/// </summary>
		/// <returns></returns>
		[Pure]
		public string ToStringDiagnostic() => IsEmpty ? $"{{Empty {GetType().Name}}}" : $"{{{Width:N0}x{Height:N0}}}";

		/// <inheritdoc />
		public bool IsEquivalent(object other) => IsEquivalent(other, Tolerance.None);

		/// <inheritdoc />
		public bool IsEquivalent(object other, Tolerance tolerance)
		{
			// Comparison goes through the tolerance overload; a value that is not a SizeI is never
			// equivalent.
			return other is SizeI otherSize && Width.IsEquivalent(otherSize.Width, tolerance)
				&& Height.IsEquivalent(otherSize.Height, tolerance);
		}

		/// <summary>
		/// Determines whether [is larger than or equalto the specified other size].
		/// </summary>
		/// <param name="other">The other size.</param>
		/// <returns>
		///   <c>true</c> if [is larger than or equalto the specified other size]; otherwise, <c>false</c>.
		/// </returns>
		public bool IsLargerThanOrEqual(SizeI other) => Width >= other.Width && Height >= other.Height;

		/// <summary>
		/// Determines whether [is larger than the specified other size].
		/// </summary>
		/// <param name="other">The other size.</param>
		/// <returns>
		///   <c>true</c> if [is larger than the specified other size]; otherwise, <c>false</c>.
		/// </returns>
		public bool IsLargerThan(SizeI other) => Width > other.Width && Height > other.Height;

		/// <summary>
		/// Determines whether [is smaller than or equal to the specified other size].
		/// </summary>
		/// <param name="other">The other size.</param>
		/// <returns>
		///   <c>true</c> if [is smaller than or equal to the specified other size]; otherwise, <c>false</c>.
		/// </returns>
		public bool IsSmallerThanOrEqual(SizeI other) => Width <= other.Width && Height <= other.Height;

		/// <summary>
		/// Determines whether [is smaller than the specified other size].
		/// </summary>
		/// <param name="other">The other size.</param>
		/// <returns>
		///   <c>true</c> if [is smaller than the specified other size]; otherwise, <c>false</c>.
		/// </returns>
		public bool IsSmallerThan(SizeI other) => Width < other.Width && Height < other.Height;

		/// <summary>
		/// Scales to area.
		/// </summary>
		/// <param name="area">The area.</param>
		/// <param name="scaleFactor">The scale factor.</param>
		/// <returns></returns>
		public SizeI ScaleToArea(float area, out float scaleFactor)
		{
			// The area is taken as a long, so int.MaxValue squared does not overflow. An area of
			// zero makes the factor infinite or NaN, and the int cast of that goes into the
			// constructor.
			long currentArea = Area;
			// The factor is the square root of the area ratio, so both sides grow by the same
			// amount. For example, 10x20 with area 800 gives factor 2 and 20x40.
			scaleFactor = (float)Math.Sqrt(area / currentArea);
			// Truncation toward zero means the result can fall slightly short of the requested
			// area.
			var scaledWidth = (int)(Width * scaleFactor);
			var scaledHeight = (int)(Height * scaleFactor);
			return new SizeI(scaledWidth, scaledHeight);
		}

		/// <summary>
		/// Tries to parse the string into a <see cref="SizeI"/> instance.
		/// </summary>
		/// <param name="s">The string to be parsed</param>
		/// <param name="size">The results of the parse</param>
		/// <returns><c>true</c> if conversion was successful, otherwise, <c>false</c>.</returns>
		public static bool TryParse(string s, out SizeI size)
		{
			// Both 'x' and ' ' split, so "10x20" and "10 20" parse, but "10 x 20" gives four parts
			// and fails.
			string[]? split = s?.Split([' ', 'x']);
			if (split is not null && split.Length == 2 && int.TryParse(split[0], out var width) && int.TryParse(split[1], out var height) && width >= 0 && height >= 0)
			{
				// Negative values pass int.TryParse, so they are rejected above and this method
				// returns false instead of the constructor throwing.
				size = new SizeI(width, height);
				return true;
			}
			size = default;
			return false;
		}

		/// <summary>
		/// Converts this instance of <see cref="SizeI"/> into a <see cref="Size"/> instance.
		/// </summary>
		public Size ToSize() => new Size(Width, Height);

		public override bool Equals(object obj)
		{
			// Equals uses exact integer comparison, matching the == operator and not tolerance
			// equivalence.
			return obj is SizeI && ((SizeI)obj).Width == Width && ((SizeI)obj).Height == Height;
		}

		/// <summary>
		/// The hash is symmetric, so 2x3 and 3x2 collide; hash values are not unique.
		/// </summary>
		public override int GetHashCode() => Width + Height + (Width * Height);
		#endregion

		#region Static
		/// <summary>
		/// Gets a <see cref="SizeI"/> that represents the maximum possible area supported.
		/// </summary>
		public static SizeI LargestValue => new SizeI(int.MaxValue, int.MaxValue);
		/// <summary>
		/// Gets a <see cref="SizeI"/> that represents the minimum area supported.
		/// </summary>
		public static SizeI SmallestValue => new SizeI(0, 0);
		/// <summary>
		/// Gets a <see cref="SizeI"/> that has empty width and height values.
		/// </summary>
		public static SizeI Empty => default;
		#endregion

		#region Operators
		/// <summary>
		/// Multiplies the instance by the specified factor.
		/// </summary>
		/// <param name="s1">The s1.</param>
		/// <param name="factor">The factor.</param>
		/// <returns></returns>
		public static SizeI operator *(SizeI s1, float factor)
		{
			if (s1.IsEmpty)
				return default;
			// The float product is converted back through ToInt32. A negative factor produces a
			// negative width, which the constructor rejects.
			return new SizeI((s1.Width * factor).ToInt32(), (s1.Height * factor).ToInt32());
		}

		/// <summary>
		/// Adds the specified sizes.
		/// </summary>
		/// <param name="s1">The s1.</param>
		/// <param name="s2">The s2.</param>
		/// <returns></returns>
		public static SizeI operator +(SizeI s1, SizeI s2)
		{
			// One empty operand is not a shortcut. For example, 0x0 + 3x4 gives 3x4.
			if (s1.IsEmpty && s2.IsEmpty)
				return default;
			return new SizeI(s1.Width + s2.Width, s1.Height + s2.Height);
		}

		/// <summary>
		/// Multiplies the instance by the specified factor.
		/// </summary>
		/// <param name="factor">The factor.</param>
		/// <param name="s1">The s1.</param>
		/// <returns></returns>
		public static SizeI operator *(float factor, SizeI s1)
		{
			if (s1.IsEmpty)
				return default;
			return new SizeI((s1.Width * factor).ToInt32(), (s1.Height * factor).ToInt32());
		}

		/// <summary>
		/// Multiplies the instance by the specified factor.
		/// </summary>
		/// <param name="s1">The s1.</param>
		/// <param name="s2">The s2.</param>
		/// <returns></returns>
		public static SizeI operator *(SizeI s1, SizeI s2)
		{
			// The check is on s1 only; an empty s2 still multiplies and gives zeros.
			if (s1.IsEmpty)
				return default;
			return new SizeI(s1.Width * s2.Width, s1.Height * s2.Height);
		}

		/// <summary>
		/// Divides the supplied <c>size</c> by the <c>divisor</c>.
		/// </summary>
		/// <param name="dividend">The dividend.</param>
		/// <param name="s">The size.</param>
		/// <returns></returns>
		public static SizeI operator /(float dividend, SizeI s)
		{
			if (s.IsEmpty)
				return default;
			// A zero width or height in s divides by zero even though s is not empty, because
			// IsEmpty needs both values to be 0.
			return new SizeI((dividend / s.Width).ToInt32(), (dividend / s.Height).ToInt32());
		}

		/// <summary>
		/// Divides the supplied <c>size</c> by the <c>divisor</c>.
		/// </summary>
		/// <param name="s1">The s1.</param>
		/// <param name="divisor">The divisor.</param>
		/// <returns></returns>
		public static SizeI operator /(SizeI s1, float divisor)
		{
			if (s1.IsEmpty)
				return default;
			return new SizeI((s1.Width / divisor).ToInt32(), (s1.Height / divisor).ToInt32());
		}

		/// <summary>
		/// Determines whether the specified <c>size</c> is equal.
		/// </summary>
		/// <param name="x">The x.</param>
		/// <param name="y">The y.</param>
		/// <returns>
		///   <c>true</c> if the specified <c>size</c> is equal; otherwise, <c>false</c>.
		/// </returns>
		public static bool operator ==(SizeI x, SizeI y) => x.Width == y.Width && x.Height == y.Height;
		public static bool operator !=(SizeI x, SizeI y) => x.Width != y.Width || x.Height != y.Height;
		#endregion

		#region Properties
		/// <summary>
		/// Gets a value indicating whether this instance is empty.
		/// </summary>
		public bool IsEmpty => LargestDimension == 0;

		/// <summary>
		/// Gets the width.
		/// </summary>
		public int Width { get; }
		/// <summary>
		/// Gets the height.
		/// </summary>
		public int Height { get; }

		/// <summary>
		/// Gets the area.
		/// </summary>
		public long Area => (long)Width * Height;

		/// <summary>
		/// Gets the larger dimension, based on a single axis.
		/// </summary>
		public int LargestDimension => Math.Max(Width, Height);

		/// <summary>
		/// Gets the smaller dimension, based on a single axis.
		/// </summary>
		public int SmallestDimension => Math.Min(Width, Height);

		/// <summary>
		/// Gets the <see cref="Aspect"/> relationship between the <see cref="Width"/> and <see cref="Height"/> of this instance.
		/// </summary>
		public Aspect Aspect => new Aspect(ToSize());
		#endregion
	}

	/// <summary>
	/// Represents a <seealso cref="float"/> based two-dimensional size.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public readonly struct Size : IHasWidthAndHeight, ICanBeEmpty, IEquivalence
	{
		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="Size"/> structure using the same value for width and height.
		/// </summary>
		/// <param name="widthAndHeight">The default value to use for both width and height.</param>
		public Size(float widthAndHeight) : this(widthAndHeight, widthAndHeight) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="Size"/> structure using the specified width and height.
		/// </summary>
		/// <param name="width">The width for the directly horizontal component.</param>
		/// <param name="height">The height for the directly vertical component.</param>
		public Size(float width, float height)
		{
			// Rejects NaN, infinities and negative values, so every Size that is built holds
			// finite values of zero or more.
			Guard.IsNotNanOrInfinity(width);
			Guard.IsNotNanOrInfinity(height);
			Guard.IsNonNegative(width);
			Guard.IsNonNegative(height);
			Width = width;
			Height = height;
		}
		#endregion

		#region Methods
		/// <summary>
		/// Transposes this instance.
		/// </summary>
		/// <returns></returns>
		public Size Transpose() => new(Height, Width);

		[Pure]
		public Size Transform(ITransform matrix) => matrix.Transform(this);
		#endregion

		#region IEquivalence Implementation
		bool IEquivalence.IsEquivalent(object other)
		{
			return other is Size otherSize && IsEquivalent(otherSize);
		}
		bool IEquivalence.IsEquivalent(object other, Tolerance tolerance)
		{
			return other is Size size && IsEquivalent(size, tolerance);
		}
		#endregion

		#region IsEquivalent
		/// <summary>
		/// Determines whether this instance is equivalent to the specified size.
		/// </summary>
		/// <param name="other">The both.</param>
		/// <returns>
		///   <c>true</c> if this instance is equivalent to the specified size; otherwise, <c>false</c>.
		/// </returns>
		public bool IsEquivalent(Size other) => IsEquivalent(other, Tolerance.DefaultOffset);

		/// <summary>
		/// Determines whether this instance is equivalent to the specified size.
		/// </summary>
		/// <param name="other">The both.</param>
		/// <param name="tolerance">The tolerance of <see cref="float"/> equivalence.</param>
		/// <returns>
		///   <c>true</c> if this instance is equivalent to the specified size; otherwise, <c>false</c>.
		/// </returns>
		public bool IsEquivalent(Size other, Tolerance tolerance)
		{
			// Both sizes must agree on emptiness first. Any two empty sizes are equivalent, for
			// example 0x5 and 7x0.
			if (other.IsEmpty != IsEmpty)
				return false;
			if (IsEmpty && other.IsEmpty)
				return true;

			return Width.IsEquivalent(other.Width, tolerance)
				&& Height.IsEquivalent(other.Height, tolerance);
		}

		/// <summary>
		/// Determines whether this instance is equivalent a size of zero.
		/// </summary>
		public bool IsEquivalentToZero() => IsEquivalentToZero(Tolerance.DefaultOffset);

		/// <summary>
		/// Determines whether this instance is equivalent a size of zero.
		/// </summary>
		public bool IsEquivalentToZero(Tolerance tolerance)
		{
			// Unlike IsEmpty, both sides must be near zero, and the default tolerance is used
			// instead of the fixed 1e-06.
			return Width.IsEquivalent(0f, tolerance) && Height.IsEquivalent(0f, tolerance);
		}
		#endregion

		#region IsLargerThanOrEquivalent, IsLargerThanAndNotEquivalent
		/// <summary>
		/// Determines whether [is larger than or equivalent to the specified other size].
		/// </summary>
		/// <param name="other">The other size.</param>
		/// <returns>
		///   <c>true</c> if [is larger than or equivalent to the specified other size]; otherwise, <c>false</c>.
		/// </returns>
		public bool IsLargerThanOrEquivalent(Size other) => IsLargerThanOrEquivalent(other, Tolerance.DefaultOffset);

		/// <summary>
		/// Determines whether [is larger than the specified other size and is not equivalent].
		/// </summary>
		/// <param name="other">The other size.</param>
		/// <returns>
		///   <c>true</c> if [is larger than the specified other size and is not equivalent]; otherwise, <c>false</c>.
		/// </returns>
		public bool IsLargerThanAndNotEquivalent(Size other) => IsLargerThanAndNotEquivalent(other, Tolerance.DefaultOffset);

		/// <summary>
		/// Determines whether [is larger than or equivalent to the specified other size using either a specific tolerance or the default IsEquivalent calculations (if no tolerance is specified)].
		/// </summary>
		/// <param name="other">The other size.</param>
		/// <param name="tolerance">The tolerance a valid number should fall within (defaults to <c>10^-6</c> fuzziness).</param>
		/// <returns>
		///   <c>true</c> if [is larger than or equivalent to the specified other size]; otherwise, <c>false</c>.
		/// </returns>
		public bool IsLargerThanOrEquivalent(Size other, Tolerance tolerance)
		{
			return Width.IsGreaterThanOrEquivalent(other.Width, tolerance)
				&& Height.IsGreaterThanOrEquivalent(other.Height, tolerance);
		}

		/// <summary>
		/// Determines whether [is larger than the specified other size and is not equivalent using either a specific tolerance or the default IsEquivalent calculations (if no tolerance is specified)].
		/// </summary>
		/// <param name="other">The other size.</param>
		/// <param name="tolerance">The tolerance a valid number should fall within (defaults to <c>10^-6</c> fuzziness).</param>
		/// <returns>
		///   <c>true</c> if [is larger than the specified other size and is not equivalent]; otherwise, <c>false</c>.
		/// </returns>
		public bool IsLargerThanAndNotEquivalent(Size other, Tolerance tolerance)
		{
			// Every side must be at least equivalent, and at least one side must be clearly
			// larger.
			return IsLargerThanOrEquivalent(other, tolerance) && (Width.IsGreaterThanAndNotEquivalent(other.Width, tolerance)
				|| Height.IsGreaterThanAndNotEquivalent(other.Height, tolerance));
		}
		#endregion

		#region ToString
		/// <inheritdoc />
		public override string ToString() => Width.ToStringInvariant("0.####") + "x" + Height.ToStringInvariant("0.####");
		#endregion

		/// <summary>
		/// Shrink the specified <see cref="Size"/> to the supplied <see cref="Aspect"/>, maintaining the scaled <c>(0,0)</c> origin.
		/// </summary>
		/// <param name="aspect">The desired aspect.</param>
		/// <returns>The shrunken <see cref="Size"/>.</returns>
		public Size ShrinkToAspect(Aspect aspect)
		{
			// The aspect is fitted inside this size with its ratio kept. For example, 100x50 with
			// a 1:1 aspect gives 50x50.
			var source = new Extent(this);
			var proposed = new Extent(aspect.Width, aspect.Height).FitWithinBounds(source, true);
			return proposed.Size;
		}

		/// <summary>
		/// Scales to area.
		/// </summary>
		/// <param name="area">The area.</param>
		/// <param name="scaleFactor">The scale factor.</param>
		/// <returns></returns>
		public Size ScaleToArea(float area, out float scaleFactor)
		{
			// An area of zero makes the factor infinite or NaN, and the constructor then throws.
			float currentArea = Area;
			scaleFactor = (float)Math.Sqrt(area / currentArea);
			float width = Width * scaleFactor;
			float height = Height * scaleFactor;
			return new Size(width, height);
		}

		public Size RoundDown() => new(Width.Floor(), Height.Floor());

		#region To...
		/// <summary>
		/// Converts this instance of <see cref="Size"/> to a <see cref="Vector"/> instance.
		/// </summary>
		public Vector ToVector() => new Vector(Width, Height);

		/// <summary>
		/// Converts this instance of <see cref="Size"/> to a <see cref="Point"/> instance.
		/// </summary>
		public Point ToPoint() => new Point(Width, Height);

		/// <summary>
		/// Converts this instance of <see cref="Size"/> to a <see cref="SizeI"/> instance.
		/// </summary>
		public SizeI ToSizeI() => new SizeI(Width.ToInt32(), Height.ToInt32());
		#endregion

		/// <summary>
		/// Tries to parse the string into a <see cref="Size"/> instance.
		/// </summary>
		/// <param name="s">The string to be parsed</param>
		/// <param name="size">The results of the parse</param>
		/// <returns><c>true</c> if conversion was successful, otherwise, <c>false</c>.</returns>
		public static bool TryParse(string? s, out Size size)
		{
			string[]? split = s?.Split([' ', 'x']);
			// Uses the invariant culture with NumberStyles.Any, so "1.5x2" parses the same way on
			// every locale; a comma decimal separator is not read as a decimal point.
			if (split is not null && split.Length == 2 && float.TryParse(split[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var width) && float.TryParse(split[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var height) && !width.IsNanOrInfinity() && !height.IsNanOrInfinity() && width >= 0 && height >= 0)
			{
				size = new Size(width, height);
				return true;
			}
			size = default;
			return false;
		}

		#region Static
		/// <summary>
		/// Gets a <see cref="Size"/> that represents the maximum possible area supported.
		/// </summary>
		public static Size LargestValue => new Size(float.MaxValue, float.MaxValue);
		/// <summary>
		/// Gets a <see cref="Size"/> that represents the minimum area supported.
		/// </summary>
		public static Size SmallestValue => new Size(0f, 0f);
		/// <summary>
		/// Gets a <see cref="Size"/> that has empty width and height values.
		/// </summary>
		public static Size Empty => default;
		#endregion

		#region Operators
		/// <summary>
		/// Multiplies the instance by the specified factor.
		/// </summary>
		/// <param name="s1">The s1.</param>
		/// <param name="factor">The factor.</param>
		/// <returns></returns>
		public static Size operator *(Size s1, float factor)
		{
			if (s1.IsEmpty)
				return default;
			return new Size(s1.Width * factor, s1.Height * factor);
		}

		/// <summary>
		/// Adds the specified sizes.
		/// </summary>
		/// <param name="s1">The s1.</param>
		/// <param name="s2">The s2.</param>
		/// <returns></returns>
		public static Size operator +(Size s1, Size s2)
		{
			// One empty operand is not a shortcut. For example, 0x0 + 3x4 gives 3x4.
			if (s1.IsEmpty && s2.IsEmpty)
				return default;
			return new Size(s1.Width + s2.Width, s1.Height + s2.Height);
		}

		/// <summary>
		/// Multiplies the instance by the specified factor.
		/// </summary>
		/// <param name="factor">The factor.</param>
		/// <param name="s1">The s1.</param>
		/// <returns></returns>
		public static Size operator *(float factor, Size s1)
		{
			if (s1.IsEmpty)
				return default;
			return new Size(s1.Width * factor, s1.Height * factor);
		}

		/// <summary>
		/// Multiplies the instance by the specified factor.
		/// </summary>
		/// <param name="s1">The s1.</param>
		/// <param name="s2">The s2.</param>
		/// <returns></returns>
		public static Size operator *(Size s1, Vector s2)
		{
			if (s1.IsEmpty)
				return default;
			return new Size(s1.Width * s2.X, s1.Height * s2.Y);
		}

		/// <summary>
		/// Multiplies the instance by an <see cref="Aspect.Ratio"/> of the specified factor.  This maintains the <see cref="Width"/> of this <see cref="Size"/>.
		/// </summary>
		/// <param name="s1">The s1.</param>
		/// <param name="a">The aspect.</param>
		/// <returns></returns>
		public static Size operator *(Size s1, Aspect a)
		{
			if (s1.IsEmpty)
				return default;
			// Only the width is scaled by the ratio. For example, 10x20 with ratio 2 gives 20x20.
			return new Size(s1.Width * a.Ratio, s1.Height);
		}

		/// <summary>
		/// Multiplies the instance by the other size.
		/// </summary>
		/// <param name="s1">The s1.</param>
		/// <param name="s2">The s2.</param>
		/// <returns></returns>
		public static Size operator *(Size s1, Size s2)
		{
			if (s1.IsEmpty)
				return default;
			return new Size(s1.Width * s2.Width, s1.Height * s2.Height);
		}

		/// <summary>
		/// Divides the supplied <c>size</c> by the <c>divisor</c>.
		/// </summary>
		/// <param name="dividend">The dividend.</param>
		/// <param name="s">The size.</param>
		/// <returns></returns>
		public static Size operator /(float dividend, Size s)
		{
			if (s.IsEmpty)
				return default;
			// The non-empty check still allows very small values, and the quotient can overflow to
			// infinity, which the constructor rejects.
			return new Size(dividend / s.Width, dividend / s.Height);
		}

		/// <summary>
		/// Divides the supplied <c>size</c> by the <c>divisor</c>.
		/// </summary>
		/// <param name="s1">The s1.</param>
		/// <param name="divisor">The divisor.</param>
		/// <returns></returns>
		public static Size operator /(Size s1, float divisor)
		{
			if (s1.IsEmpty)
				return default;
			// A divisor of zero gives infinity, and a negative divisor gives negative values; the
			// constructor rejects both.
			return new Size(s1.Width / divisor, s1.Height / divisor);
		}

		/// <summary>
		/// Divides the supplied <c>size</c> by the <c>divisor</c>.
		/// </summary>
		/// <param name="s1">The s1.</param>
		/// <param name="s2">The divisor.</param>
		/// <returns></returns>
		public static Size operator /(Size s1, Vector s2)
		{
			if (s1.IsEmpty)
				return default;
			// A zero component in s2 gives infinity, and the constructor rejects it.
			return new Size(s1.Width / s2.X, s1.Height / s2.Y);
		}

		/// <summary>
		/// Divides the supplied <c>size</c> by the specified divisor size.
		/// </summary>
		/// <param name="s1">The s1.</param>
		/// <param name="s2">The s2.</param>
		/// <returns></returns>
		public static Size operator /(Size s1, Size s2)
		{
			if (s1.IsEmpty)
				return default;
			// Only s1 is checked for empty, so an empty s2 leads to a division by zero and the
			// constructor throws.
			return new Size(s1.Width / s2.Width, s1.Height / s2.Height);
		}

		/// <summary>
		/// Transforms the specified <see cref="Size"/> as a <see cref="Vector"/>.
		/// </summary>
		/// <param name="size">The size.</param>
		public static explicit operator Vector(Size size) => size.ToVector();

		/// <summary>
		/// Transforms the specified <see cref="Size"/> as a <see cref="Point"/>.
		/// </summary>
		/// <param name="size">The size.</param>
		public static explicit operator Point(Size size) => size.ToPoint();
		#endregion

		#region Properties
		/// <summary>
		/// Gets a value indicating whether this instance is empty.
		/// </summary>
		public bool IsEmpty => Width.IsEquivalentToZero(Tolerance.Offset(1e-06f)) || Height.IsEquivalentToZero(Tolerance.Offset(1e-06f));

		/// <summary>
		/// Gets the width.
		/// </summary>
		public float Width { get; }

		/// <summary>
		/// Gets the height.
		/// </summary>
		public float Height { get; }

		/// <summary>
		/// Gets the area.
		/// </summary>
		public float Area => Width * Height;

		/// <summary>
		/// Gets the larger dimension, based on a single axis.
		/// </summary>
		public float LargestDimension => Math.Max(Width, Height);

		/// <summary>
		/// Gets the smaller dimension, based on a single axis.
		/// </summary>
		public float SmallestDimension => Math.Min(Width, Height);

		/// <summary>
		/// Gets the <see cref="Aspect"/> relationship between the <see cref="Width"/> and <see cref="Height"/> of this instance.
		/// </summary>
		public Aspect Aspect => new Aspect(this);

		/// <summary>
		/// Gets a value indicating whether this instance is valid (i.e. not <see cref="float.NaN"/> or <see cref="float.NegativeInfinity"/> or <see cref="float.PositiveInfinity"/>).
		/// </summary>
		public bool IsValid => !Width.IsNanOrInfinity() && !Height.IsNanOrInfinity();
		#endregion
	}

	public class Svg : RectangularShape<Svg>
	{
		#region Constructors
		public Svg() { }
		public Svg(float x, float y, float width, float height) : base(x, y, width, height) { }
		public Svg(Extent rect) : base(rect) { }
		public Svg(Extent rect, string data) : this(rect)
		{
			Data = data;
		}
		#endregion

		#region Methods
		/// <summary>
		/// Fits the shape within bounds without keeping the aspect ratio and returns whether the
		/// points changed.
		/// </summary>
		public bool SetBounds(Extent bounds) => FitWithinBounds(bounds);
		#endregion

		#region Properties
		public string? Data { get; set; }
		#endregion
	}
}
