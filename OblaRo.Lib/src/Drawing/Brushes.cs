/*
 * Supplies ready-made brushes as static properties. Each property builds and returns a new brush
 * on every read, so a caller can change the brush it gets without affecting the next caller. Solid
 * brushes wrap one color. Gradient brushes place their stops along the diagonal from (0,0) to
 * (1,1). Pattern brushes fill the Parts of a PatternBrush with stripe elements, and each stripe's
 * thickness, gap, angle and offset fix where its bands fall.
 */
using OblaRo.Collections;
using OblaRo.Spatial;
using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.Drawing;

/// <summary>
/// Predefined brushes.
/// </summary>
public static class Brushes
{
	#region Solid Brushes
	/// <summary>
	/// Gets a transparent brush.
	/// </summary>
	public static SolidColorBrush Transparent => new SolidColorBrush();

	/// <summary>
	/// Gets a solid black brush.
	/// </summary>
	public static SolidColorBrush SolidBlack => new SolidColorBrush(Colors.Black);

	/// <summary>
	/// Gets a solid red brush.
	/// </summary>
	public static SolidColorBrush SolidRed => new SolidColorBrush(Colors.Red);

	/// <summary>
	/// Gets a solid white brush.
	/// </summary>
	public static SolidColorBrush SolidWhite => new SolidColorBrush(Colors.White);
	#endregion

	#region Pattern Brushes
	/// <summary>
	/// Gets a checked pattern brush.
	/// </summary>
	public static PatternBrush Lumberjack
	{
		// Each read builds a fresh brush, so changes one caller makes to its Parts do not reach
		// other callers.
		get
		{
			var brush = new PatternBrush { BaseColor = Colors.White };
			// The dark and green colors are each shared by a pair of stripes, one at 15 degrees
			// and one at 105 degrees, so each pair crosses at right angles.
			var dark = new Color("#99000000");
			var green = new Color("#6600cc00");

			// The first six stripes come in pairs at 15 and 105 degrees. The first of each pair is
			// shifted along x and the second along y by the same fraction, for example 0.027777778
			// for the dark pair. All six have thickness plus gap equal to 88 (44+44, 1+87, 2+86),
			// so they repeat with the same spacing. The last stripe, at 150 degrees, repeats much
			// more finely, every 3.3 (0.3+3).
			brush.Parts.AddRange(ReadOnlyArray.ToReadOnly<PatternElement>(new PatternElement[]
			{
				new StripeElement { Angle = 15f, BlendColor = dark, IsColorReadOnly = true, Thickness = 44f, Gap = 44f, Offset = new Vector(0.027777778f, 0f) },
				new StripeElement { Angle = 105f, BlendColor = dark, IsColorReadOnly = true, Thickness = 44f, Gap = 44f, Offset = new Vector(0f, 0.027777778f) },
				new StripeElement { Angle = 15f, BlendColor = new Color("#22ffffff"), IsColorReadOnly = true, Thickness = 1f, Gap = 87f, Offset = new Vector(0.11363637f, 0f) },
				new StripeElement { Angle = 105f, BlendColor = new Color("#22ffffff"), IsColorReadOnly = true, Thickness = 1f, Gap = 87f, Offset = new Vector(0f, 0.11363637f) },
				new StripeElement { Angle = 15f, BlendColor = green, IsColorReadOnly = true, Thickness = 2f, Gap = 86f, Offset = new Vector(0.055555556f, 0f) },
				new StripeElement { Angle = 105f, BlendColor = green, IsColorReadOnly = true, Thickness = 2f, Gap = 86f, Offset = new Vector(0f, 0.055555556f) },
				new StripeElement { Angle = 150f, BlendColor = new Color("#ff000000"), IsColorReadOnly = true, Thickness = 0.3f, Gap = 3f }
			}));

			return brush;
		}
	}

	/// <summary>
	/// Gets a plaid pattern brush.
	/// </summary>
	public static PatternBrush Plaid
	{
		get
		{
			var brush = new PatternBrush { BaseColor = Colors.White };
			var green = new Color("#55009900");
			var dark = new Color("#66000000");
			var red = new Color("#66ff0000");
			var light = new Color("#99ffffff");
			var yellow = new Color("#99ffff00");
			// Every stripe angle derives from this value. The cross stripes use angle + 90, giving
			// -10 and 80 degrees, and the final overlay uses angle + 45, giving 35 degrees.
			var angle = -10f;
			// Thickness, gap and offset all multiply by scale, so changing it resizes the whole
			// pattern uniformly. At 0.5 a thickness of 175 becomes 87.5 and a gap of 265 becomes
			// 132.5.
			var scale = 0.5f;

			// Stripes come in crossing pairs, with the offset on x for one and on y for the other,
			// computed as a value times scale over 792. For the first pair, 330 * 0.5 / 792 is
			// about 0.2083, and one pair uses -50 to shift the other way. All sixteen paired
			// stripes keep thickness plus gap at 440 before scaling (175+265, 60+380, 50+390,
			// 10+430), so at scale 0.5 they share a period of 220. The last stripe sets its own
			// BaseColor and BlendColor and, unlike the others, does not set IsColorReadOnly.
			brush.Parts.AddRange(ReadOnlyArray.ToReadOnly<PatternElement>(new PatternElement[]
			{
				new StripeElement { Angle = angle, BlendColor = green, IsColorReadOnly = true, Thickness = 175f * scale, Gap = 265f * scale, Offset = new Vector(330f * scale / 792f, 0f) },
				new StripeElement { Angle = angle + 90f, BlendColor = green, IsColorReadOnly = true, Thickness = 175f * scale, Gap = 265f * scale, Offset = new Vector(0f, 330f * scale / 792f) },
				new StripeElement { Angle = angle, BlendColor = dark, IsColorReadOnly = true, Thickness = 60f * scale, Gap = 380f * scale, Offset = new Vector(60f * scale / 792f, 0f) },
				new StripeElement { Angle = angle + 90f, BlendColor = dark, IsColorReadOnly = true, Thickness = 60f * scale, Gap = 380f * scale, Offset = new Vector(0f, 60f * scale / 792f) },
				new StripeElement { Angle = angle, BlendColor = dark, IsColorReadOnly = true, Thickness = 60f * scale, Gap = 380f * scale, Offset = new Vector(270f * scale / 792f, 0f) },
				new StripeElement { Angle = angle + 90f, BlendColor = dark, IsColorReadOnly = true, Thickness = 60f * scale, Gap = 380f * scale, Offset = new Vector(0f, 270f * scale / 792f) },
				new StripeElement { Angle = angle, BlendColor = new Color("#33000000"), IsColorReadOnly = true, Thickness = 50f * scale, Gap = 390f * scale, Offset = new Vector(-50f * scale / 792f, 0f) },
				new StripeElement { Angle = angle + 90f, BlendColor = new Color("#33000000"), IsColorReadOnly = true, Thickness = 50f * scale, Gap = 390f * scale, Offset = new Vector(0f, -50f * scale / 792f) },
				new StripeElement { Angle = angle, BlendColor = red, IsColorReadOnly = true, Thickness = 10f * scale, Gap = 430f * scale, Offset = new Vector(180f * scale / 792f, 0f) },
				new StripeElement { Angle = angle + 90f, BlendColor = red, IsColorReadOnly = true, Thickness = 10f * scale, Gap = 430f * scale, Offset = new Vector(0f, 180f * scale / 792f) },
				new StripeElement { Angle = angle, BlendColor = red, IsColorReadOnly = true, Thickness = 10f * scale, Gap = 430f * scale, Offset = new Vector(200f * scale / 792f, 0f) },
				new StripeElement { Angle = angle + 90f, BlendColor = red, IsColorReadOnly = true, Thickness = 10f * scale, Gap = 430f * scale, Offset = new Vector(0f, 200f * scale / 792f) },
				new StripeElement { Angle = angle, BlendColor = light, IsColorReadOnly = true, Thickness = 10f * scale, Gap = 430f * scale, Offset = new Vector(400f * scale / 792f, 0f) },
				new StripeElement { Angle = angle + 90f, BlendColor = light, IsColorReadOnly = true, Thickness = 10f * scale, Gap = 430f * scale, Offset = new Vector(0f, 400f * scale / 792f) },
				new StripeElement { Angle = angle, BlendColor = yellow, IsColorReadOnly = true, Thickness = 10f * scale, Gap = 430f * scale, Offset = new Vector(420f * scale / 792f, 0f) },
				new StripeElement { Angle = angle + 90f, BlendColor = yellow, IsColorReadOnly = true, Thickness = 10f * scale, Gap = 430f * scale, Offset = new Vector(0f, 420f * scale / 792f) },
				new StripeElement { Angle = angle + 45f, BaseColor = new Color("#66FFFFFF"), BlendColor = Colors.White, Thickness = 4f * scale, Gap = 4f * scale }
			}));

			return brush;
		}
	}

	/// <summary>
	/// Gets a brush with thin diagonal stripes.
	/// </summary>
	public static PatternBrush DiagonalThin
	{
		get
		{
			// The three Diagonal brushes share this layout: a single 45 degree stripe with a fixed
			// blend color over a white base. They differ only in size, with thickness and gap of 5
			// and 5 here, 2 and 2 in DiagonalThinner, and 20 and 20 in DiagonalThick, so stripe
			// and space are equal width in each.
			var brush = new PatternBrush { BaseColor = Colors.White };

			brush.Parts.AddRange(ReadOnlyArray.ToReadOnly<PatternElement>(new PatternElement[]
			{
				new StripeElement { Angle = 45f, BlendColor = new Color("#33000000"), IsColorReadOnly = true, Thickness = 5f, Gap = 5f }
			}));

			return brush;
		}
	}

	/// <summary>
	/// Gets a brush with thinner diagonal stripes.
	/// </summary>
	public static PatternBrush DiagonalThinner
	{
		get
		{
			var brush = new PatternBrush { BaseColor = Colors.White };

			brush.Parts.AddRange(ReadOnlyArray.ToReadOnly<PatternElement>(new PatternElement[]
			{
				new StripeElement { Angle = 45f, IsColorReadOnly = true, BlendColor = new Color("#33000000"), Thickness = 2f, Gap = 2f }
			}));

			return brush;
		}
	}

	/// <summary>
	/// Gets a brush with thick diagonal stripes.
	/// </summary>
	public static PatternBrush DiagonalThick
	{
		get
		{
			var brush = new PatternBrush { BaseColor = Colors.White };

			brush.Parts.AddRange(ReadOnlyArray.ToReadOnly<PatternElement>(new PatternElement[]
			{
				new StripeElement { Angle = 45f, IsColorReadOnly = true, BlendColor = new Color("#33000000"), Thickness = 20f, Gap = 20f }
			}));

			return brush;
		}
	}

	/// <summary>
	/// Gets a brush with spaced diagonal stripes.
	/// </summary>
	public static PatternBrush DiagonalSpaced
	{
		get
		{
			// Unlike the Diagonal brushes, the Spaced brushes set no base color on the brush and
			// no blend color or IsColorReadOnly on the stripe. Those values stay as the
			// constructors leave them.
			var brush = new PatternBrush();

			brush.Parts.AddRange(ReadOnlyArray.ToReadOnly<PatternElement>(new PatternElement[]
			{
				new StripeElement { Angle = 45f, Thickness = 5f, Gap = 5f }
			}));

			return brush;
		}
	}

	/// <summary>
	/// Gets a brush with thin spaced diagonal stripes.
	/// </summary>
	public static PatternBrush DiagonalSpacedThin
	{
		get
		{
			// Matches DiagonalSpaced with thickness and gap cut from 5 to 2, giving finer stripes
			// with the same one-to-one ratio of stripe to space.
			var brush = new PatternBrush();

			brush.Parts.AddRange(ReadOnlyArray.ToReadOnly<PatternElement>(new PatternElement[]
			{
				new StripeElement { Angle = 45f, Thickness = 2f, Gap = 2f }
			}));

			return brush;
		}
	}

	/// <summary>
	/// Gets a brush with layered spaced diagonal stripes.
	/// </summary>
	public static PatternBrush DiagonalSpaced2
	{
		get
		{
			var brush = new PatternBrush();

			// All four stripes run at 30 degrees, and each has thickness plus gap equal to 11.5
			// (3+8.5, 6.5+5, 2.5+9, 1.5+10), so they repeat together. The small x offsets shift
			// the three colored bands relative to the 6.5 stripe, which has no color and no
			// offset.
			brush.Parts.AddRange(ReadOnlyArray.ToReadOnly<PatternElement>(new PatternElement[]
			{
				new StripeElement { Angle = 30f, BlendColor = new Color("#33000000"), IsColorReadOnly = true, Thickness = 3f, Gap = 8.5f, Offset = new Vector(0.008207071f, 0f) },
				new StripeElement { Angle = 30f, Thickness = 6.5f, Gap = 5f },
				new StripeElement { Angle = 30f, BlendColor = new Color("#22000000"), IsColorReadOnly = true, Thickness = 2.5f, Gap = 9f, Offset = new Vector(0.007575758f, 0f) },
				new StripeElement { Angle = 30f, BlendColor = new Color("#42ffffff"), IsColorReadOnly = true, Thickness = 1.5f, Gap = 10f, Offset = new Vector(0.0012626263f, 0f) }
			}));

			return brush;
		}
	}

	/// <summary>
	/// Gets a large cross-hatched brush.
	/// </summary>
	public static PatternBrush CrossOutLarge
	{
		get
		{
			// Stripe sets at 45 and -45 degrees cross at right angles to form the hatch. Each
			// repeats every 10 (2+8) here, against every 4 (1+3) in CrossOut.
			var brush = new PatternBrush();

			brush.Parts.AddRange(ReadOnlyArray.ToReadOnly<PatternElement>(new PatternElement[]
			{
				new StripeElement { Angle = 45f, Thickness = 2f, Gap = 8f },
				new StripeElement { Angle = -45f, Thickness = 2f, Gap = 8f }
			}));

			return brush;
		}
	}

	/// <summary>
	/// Gets a cross-hatched brush.
	/// </summary>
	public static PatternBrush CrossOut
	{
		get
		{
			var brush = new PatternBrush();

			brush.Parts.AddRange(ReadOnlyArray.ToReadOnly<PatternElement>(new PatternElement[]
			{
				new StripeElement { Angle = 45f, Thickness = 1f, Gap = 3f },
				new StripeElement { Angle = -45f, Thickness = 1f, Gap = 3f }
			}));

			return brush;
		}
	}

	/// <summary>
	/// Gets a large red cross-hatched brush.
	/// </summary>
	public static PatternBrush CrossOutLargeRed
	{
		get
		{
			var brush = new PatternBrush { BaseColor = Colors.White };
			// The red variants keep the exact geometry of CrossOutLarge and CrossOut, but add a
			// white base and lock one shared red blend color on both stripe directions.
			var red = new Color("#cccc0000");

			brush.Parts.AddRange(ReadOnlyArray.ToReadOnly<PatternElement>(new PatternElement[]
			{
				new StripeElement { Angle = 45f, BlendColor = red, IsColorReadOnly = true, Thickness = 2f, Gap = 8f },
				new StripeElement { Angle = -45f, BlendColor = red, IsColorReadOnly = true, Thickness = 2f, Gap = 8f }
			}));

			return brush;
		}
	}

	/// <summary>
	/// Gets a red cross-hatched brush.
	/// </summary>
	public static PatternBrush CrossOutRed
	{
		get
		{
			var brush = new PatternBrush { BaseColor = Colors.White };
			var red = new Color("#cccc0000");

			brush.Parts.AddRange(ReadOnlyArray.ToReadOnly<PatternElement>(new PatternElement[]
			{
				new StripeElement { Angle = 45f, BlendColor = red, IsColorReadOnly = true, Thickness = 1f, Gap = 3f },
				new StripeElement { Angle = -45f, BlendColor = red, IsColorReadOnly = true, Thickness = 1f, Gap = 3f }
			}));

			return brush;
		}
	}
	#endregion

	#region Gradient Brushes
	/// <summary>
	/// Gets a multicolored gradient brush.
	/// </summary>
	public static LinearGradientBrush Unicorn => new LinearGradientBrush
	{
		GradientBegin = new Point(0f, 0f),
		GradientEnd = new Point(1f, 1f),
		Stops =
		{
			new GradientStop { Offset = 1f, BlendColor = new Color(255, 255, 0, 0), IsColorReadOnly = true },
			new GradientStop { Offset = 0.8f, BlendColor = new Color(238, 255, 102, 0), IsColorReadOnly = true },
			new GradientStop { Offset = 0.6f, BlendColor = new Color(204, 238, 221, 0), IsColorReadOnly = true },
			new GradientStop { Offset = 0.4f, BlendColor = new Color(153, 0, 153, 0), IsColorReadOnly = true },
			new GradientStop { Offset = 0.2f, BlendColor = new Color(102, 0, 0, 170), IsColorReadOnly = true },
			new GradientStop { Offset = 0f, BlendColor = new Color(51, 153, 0, 153), IsColorReadOnly = true }
		}
	};

	/// <summary>
	/// Gets a gradient brush that fades from transparent to white.
	/// </summary>
	public static LinearGradientBrush FadeIn => new LinearGradientBrush
	{
		GradientBegin = new Point(0f, 0f),
		GradientEnd = new Point(1f, 1f),
		Stops =
		{
			new GradientStop { Offset = 0f, BaseColor = new Color(0, 255, 255, 255) },
			new GradientStop { Offset = 1f, BaseColor = new Color(255, 255, 255, 255) }
		}
	};

	/// <summary>
	/// Gets a gradient brush that fades from white to transparent.
	/// </summary>
	public static LinearGradientBrush FadeOut => new LinearGradientBrush
	{
		GradientBegin = new Point(0f, 0f),
		GradientEnd = new Point(1f, 1f),
		Stops =
		{
			new GradientStop { Offset = 0f, BaseColor = new Color(255, 255, 255, 255) },
			new GradientStop { Offset = 1f, BaseColor = new Color(0, 255, 255, 255) }
		}
	};
	#endregion
}
