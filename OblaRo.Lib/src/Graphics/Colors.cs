/*
 * Extension helpers that derive new colours from a Color, plus named colours and a fixed palette.
 * The channel setters keep alpha, while the HSL setters rebuild through Color.FromHsl from the
 * stored HSL fields. ConstrainPerceivedBrightness steps luminance with SetLuminance and measures
 * the result with GetPerceivedBrightness until it falls inside the bounds.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using System;
using Color = OblaRo.Drawing.Color;

namespace OblaRo.Graphics;

public static class Colors {
  /// <summary>
  /// Scales luminance by 0.90 while the colour is too bright, then by 1.11 while it is too dark.
  /// Byte rounding can leave a step unchanged, so it retries with the squared factor and stops if
  /// that also changes nothing, returning the last colour reached. Results are opaque because
  /// SetLuminance uses FromHsl.
  /// </summary>
  public static Color ConstrainPerceivedBrightness(this Color c, float max, float min = 0.0f) {
    var incrementMultiplier = 1.11f;
    var decrementMultiplier = 0.90f;
    var color = c;

    while (color.GetPerceivedBrightness() > max) {
      var next = color.SetLuminance(color.Luminance * decrementMultiplier);

      if (next == color) {
        next = color.SetLuminance(color.Luminance * decrementMultiplier * decrementMultiplier);

        if (next == color) {
          break;
        }
      }

      color = next;
    }

    while (color.GetPerceivedBrightness() < min) {
      var next = color.SetLuminance(color.Luminance * incrementMultiplier);

      if (next == color) {
        next = color.SetLuminance(color.Luminance * incrementMultiplier * incrementMultiplier);

        if (next == color) {
          break;
        }
      }

      color = next;
    }

    return color;
  }

  /// <summary>
  /// Weighted root mean square of the channels, in 0..1: white gives 1 and pure red gives
  /// sqrt(0.299) ≈ 0.547.
  /// </summary>
  public static float GetPerceivedBrightness(this Color c) => (float)(Math.Sqrt(
    (0.299 * c.R * c.R) + (0.587 * c.G * c.G) + (0.114 * c.B * c.B)
  ) / 255.0);

  /// <summary>
  /// Scales alpha only, with opacity passed through Constrain(0, 1): alpha 200 at opacity 0.5
  /// becomes 100.
  /// </summary>
  public static Color MultiplyOpacity(this Color c, float opacity) => new Color(
    (byte)(c.A * ((float)opacity).Constrain(0.0f, 1.0f)),
    c.R, c.G, c.B
  );

  public static Color SetAlpha(this Color c, byte alpha) => new Color(alpha, c.R, c.G, c.B);
  public static Color SetRed(this Color c, byte red) => new Color(c.A, red, c.G, c.B);
  public static Color SetGreen(this Color c, byte green) => new Color(c.A, c.R, green, c.B);
  public static Color SetBlue(this Color c, byte blue) => new Color(c.A, c.R, c.G, blue);
  /// <summary>
  /// The source alpha is not carried over, since FromHsl always returns alpha 0xff.
  /// </summary>
  public static Color SetHue(this Color c, float hue) => Color.FromHsl(hue, c.Saturation, c.Luminance);
  public static Color SetSaturation(this Color c, float saturation) => Color.FromHsl(c.Hue, saturation, c.Luminance);
  public static Color SetLuminance(this Color c, float luminance) => Color.FromHsl(c.Hue, c.Saturation, luminance);

  /// <summary>
  /// Each named colour is a computed property that builds a new value on every read, which also
  /// lets Common below use them during static initialization.
  /// </summary>
  public static Color Black => new Color(0xFF, 0x00, 0x00, 0x00);
  public static Color Blue => new Color(0xFF, 0x00, 0x00, 0xFF);
  public static Color Black0x80 => new Color(0x80, 0x00, 0x00, 0x00);
  public static Color Brown => new Color(0xFF, 0xA5, 0x2A, 0x2A);
  public static Color DarkGreen => new Color(0xFF, 0x00, 0x64, 0x00);
  public static Color DarkMagenta => new Color(0xFF, 0x88, 0x00, 0x88);
  public static Color DarkYellow => new Color(0xff, 0xBB, 0xAA, 0x00);
  public static Color Gray => new Color(0xFF, 0x99, 0x99, 0x99);
  public static Color Gray0x80 => new Color(0x80, 0x99, 0x99, 0x99);
  public static Color Green => new Color(0xFF, 0x33, 0x99, 0x66);
  public static Color LightBlue => new Color(0xFF, 0x00, 0xCC, 0xFF);
  public static Color LightGreen => new Color(0xFF, 0x90, 0xEE, 0x90);
  public static Color Orange => new Color(0xFF, 0xFF, 0xA5, 0x00);
  public static Color Purple => new Color(0xFF, 0x59, 0x42, 0x9A);
  public static Color Red => new Color(0xFF, 0xFF, 0x00, 0x00);
  public static Color LightMagenta => new Color(0xFF, 0xEE, 0x82, 0xEE);
  public static Color White => new Color(0xFF, 0xFF, 0xFF, 0xFF);
  public static Color BrightYellow => new Color(0xFF, 0xFF, 0xFF, 0x00);
  public static Color Yellow => new Color(0xFF, 0xFF, 0xEE, 0x00);
  public static Color Transparent => new Color(0x00, 0x00, 0x00, 0x00);

  /// <summary>
  /// Built once when the class initializes and exposed as an IReadOnlyArray through ToReadOnly.
  /// Blank lines group the entries, running from Black to White.
  /// </summary>
  public static IReadOnlyArray<Color> Common { get; } = new Color[] {
    Colors.Black,
    new Color(0xFF, 0x99, 0x33, 0x00),
    new Color(0xFF, 0x33, 0x33, 0x00),
    new Color(0xFF, 0x00, 0x33, 0x00),
    new Color(0xFF, 0x00, 0x33, 0x66),
    new Color(0xFF, 0x00, 0x00, 0x80),
    new Color(0xFF, 0x33, 0x33, 0x99),
    new Color(0xFF, 0x33, 0x33, 0x33),

    new Color(0xFF, 0x80, 0x00, 0x00),
    new Color(0xFF, 0xFF, 0x66, 0x00),
    new Color(0xFF, 0x80, 0x80, 0x00),
    Colors.DarkGreen,
    new Color(0xFF, 0x00, 0x80, 0x80),
    Colors.Blue,
    Colors.Purple,
    new Color(0xFF, 0x80, 0x80, 0x80),

    Colors.Red,
    Colors.Orange,
    Colors.DarkYellow,
    Colors.Green,
    new Color(0xFF, 0x33, 0xCC, 0xCC),
    new Color(0xFF, 0x33, 0x66, 0xFF),
    Colors.DarkMagenta,
    Colors.Gray,

    new Color(0xFF, 0xFF, 0x00, 0xFF),
    new Color(0xFF, 0xFF, 0xCC, 0x00),
    Colors.BrightYellow,
    new Color(0xFF, 0x00, 0xFF, 0x00),
    new Color(0xFF, 0x00, 0xFF, 0xFF),
    Colors.LightBlue,
    new Color(0xFF, 0x99, 0x33, 0x66),
    new Color(0xFF, 0xCC, 0xCC, 0xCC),

    Colors.LightMagenta,
    new Color(0xFF, 0xFF, 0xCC, 0x99),
    new Color(0xFF, 0xFF, 0xFF, 0x99),
    Colors.LightGreen,
    new Color(0xFF, 0xCC, 0xFF, 0xFF),
    new Color(0xFF, 0x99, 0xCC, 0xFF),
    new Color(0xFF, 0xCC, 0x99, 0xFF),

    Colors.White
  }.ToReadOnly();
}
