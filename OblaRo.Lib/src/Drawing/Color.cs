/*
 * Holds an immutable ARGB colour as four bytes and derives hue, saturation and luminance from the
 * RGB channels at construction, so reading HSL never recomputes. Both constructors end in SetHsl,
 * and the factories (FromArgb, FromHsl, TryParse, Random, the * operator) go through the byte
 * constructor, so the HSL fields track the bytes. Hex text is read by TryGetBytes and written by
 * ToHex in matching formats. Equality, hashing and ToArgb use only the four bytes.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using System;
using System.Globalization;
using System.Linq;

namespace OblaRo.Drawing;

public readonly struct Color {
  public readonly byte A;
  public readonly byte R;
  public readonly byte G;
  public readonly byte B;
  public readonly float Hue;
  public readonly float Saturation;
  public readonly float Luminance;

  /// <summary>
  /// Fields are zeroed first because the instance call to SetHsl needs every field assigned. If the
  /// text does not parse, the colour stays all zero, so new Color("xyz") equals Colors.Transparent.
  /// </summary>
  public Color(string hexAaRrGgBb) {
    (this.A, this.R, this.G, this.B) = (0, 0, 0, 0);
    this.Hue = 0;
    this.Saturation = 0;
    this.Luminance = 0;

    Color.TryGetBytes(hexAaRrGgBb, ref A, ref R, ref G, ref B);
    this.SetHsl(ref this.Hue, ref this.Saturation, ref this.Luminance);
  }

  public Color(byte a, byte r, byte g, byte b) {
    A = a;
    R = r;
    G = g;
    B = b;
    this.Hue = 0;
    this.Saturation = 0;
    this.Luminance = 0;
    this.SetHsl(ref this.Hue, ref this.Saturation, ref this.Luminance);
  }

  public override string ToString() => this.ToHex();

  /// <summary>
  /// Accepts "RGB", "RRGGBB" or "AARRGGBB" after every '#' is removed; six digits mean alpha 255.
  /// The outputs are written only after all parses succeed, so on false they keep the caller's
  /// values. A non-hex digit makes byte.Parse throw, and the catch turns that into false.
  /// </summary>
  private static bool TryGetBytes(string hexAaRrGgBb, ref byte a, ref byte r, ref byte g, ref byte b) {
    try {
      if (string.IsNullOrWhiteSpace(hexAaRrGgBb)) {
        return false;
      }

      hexAaRrGgBb = hexAaRrGgBb.Replace("#", "");

      // Shorthand doubles each digit: "f0a" becomes "ff00aa", which gives R=255, G=0, B=170.
      if (hexAaRrGgBb.Length == 3) {
        hexAaRrGgBb = $"{hexAaRrGgBb[0]}{hexAaRrGgBb[0]}{hexAaRrGgBb[1]}{hexAaRrGgBb[1]}{hexAaRrGgBb[2]}{hexAaRrGgBb[2]}";
      }

      if (hexAaRrGgBb.Length != 6 && hexAaRrGgBb.Length != 8) {
        return false;
      }

      var alpha = (byte)255;
      var index = 0;

      if (hexAaRrGgBb.Length == 8) {
        alpha = byte.Parse(hexAaRrGgBb.Substring(0, 2), NumberStyles.HexNumber);
        index = 2;
      }

      var red = byte.Parse(hexAaRrGgBb.Substring(index, 2), NumberStyles.HexNumber);
      var green = byte.Parse(hexAaRrGgBb.Substring(index + 2, 2), NumberStyles.HexNumber);
      var blue = byte.Parse(hexAaRrGgBb.Substring(index + 4, 2), NumberStyles.HexNumber);

      a = alpha;
      r = red;
      g = green;
      b = blue;


      return true;
    } catch (Exception) {
    }

    return false;
  }

  public Color Clone() => new Color(this.A, this.R, this.G, this.B);

  /// <summary>
  /// Opaque colours drop the alpha pair: (255,255,0,0) gives "#FF0000" and (128,255,0,0) gives
  /// "#80FF0000". Both forms parse back through TryGetBytes to the same bytes.
  /// </summary>
  private string ToHex() {
    if (this.A != 255) {
      return $"#{this.A:X2}{this.R:X2}{this.G:X2}{this.B:X2}";
    }
    return $"#{this.R:X2}{this.G:X2}{this.B:X2}";
  }

  /// <summary>
  /// Bytes widen to int before shifting, so an alpha of 0x80 or more sets the sign bit:
  /// (255,16,0,0) gives 0xFF100000 as a negative int. FromArgb reverses this with shifts and byte
  /// truncation.
  /// </summary>
  public int ToArgb() => (this.A << 24) | (this.R << 16) | (this.G << 8) | this.B;

  public override bool Equals(object obj) {
    if (obj is not Color color) {
      return false;
    }

    return color == this;
  }

  public override int GetHashCode() => this.ToArgb();

  /// <summary>
  /// Standard RGB-to-HSL conversion. Hue comes from whichever channel is largest, and saturation
  /// uses a different denominator above and below half luminance. Example: (255,128,0) gives max 1
  /// and min 0, so h = 60 × 0.502 ≈ 30.1, l = 0.5 and s = 1.
  /// </summary>
  private void SetHsl(ref float hue, ref float saturation, ref float luminance) {
    var rd = this.R / 255.0;
    var gd = this.G / 255.0;
    var bd = this.B / 255.0;
    var max = Math.Max(rd, Math.Max(gd, bd));
    var min = Math.Min(rd, Math.Min(gd, bd));

    double h = 0,
           s = 0,
           l = (max + min) / 2;

    if (max == min) {
      h = 0; // achromatic
    } else if (max == rd && gd >= bd) {
      h = 60 * (gd - bd) / (max - min);
    } else if (max == rd && gd < bd) {
      h = (60 * (gd - bd) / (max - min)) + 360;
    } else if (max == gd) {
      h = (60 * (bd - rd) / (max - min)) + 120;
    } else if (max == bd) {
      h = (60 * (rd - gd) / (max - min)) + 240;
    }

    l = (max + min) / 2;

    if (l == 0 || max == min) {
      s = 0;
    } else if (0 < l && l <= 0.5) {
      s = (max - min) / (max + min);
    } else if (l > 0.5) {
      s = (max - min) / (2 - (max + min));
    }

    hue = ((float)h).Constrain(0.0f, 359);
    saturation = ((float)s).Constrain(0.0f, 1);
    luminance = ((float)l).Constrain(0.0f, 1);
  }

  public static Color FromArgb(int argb) => new Color(
    (byte)(argb >> 24),
    (byte)(argb >> 16),
    (byte)(argb >> 8),
    (byte)(argb)
  );

  /// <summary>
  /// Inverse of SetHsl: v is the largest channel and m the smallest, and the hue's 60-degree
  /// sextant picks which channel rises or falls between them. Hue 30.1, s 1, l 0.5 gives v 1, m 0,
  /// sextant 0 and fract ≈ 0.502, so the result is (255,128,0). The result is always opaque.
  /// </summary>
  public static Color FromHsl(float hue, float saturation, float luminance) {
    double r, g, b, v;

    var h = (double)hue;
    var s = (double)saturation;
    var l = (double)luminance;

    r = g = b = l;
    v = (l <= 0.5) ? (l * (1.0 + s)) : (l + s - (l * s));

    // With luminance 0, v is 0 and the channels keep l, giving black. With saturation 0, m equals
    // v, so every branch yields the grey l.
    if (v > 0) {
      var m = l + l - v;
      var sv = (v - m) / v;
      h /= 60.0;

      var sextant = (int)h;
      var fract = h - sextant;
      var vsf = v * sv * fract;
      var mid1 = m + vsf;
      var mid2 = v - vsf;

      switch (sextant) {
        case 0: r = v; g = mid1; b = m; break;
        case 1: r = mid2; g = v; b = m; break;
        case 2: r = m; g = v; b = mid1; break;
        case 3: r = m; g = mid2; b = v; break;
        case 4: r = mid1; g = m; b = v; break;
        case 5: r = v; g = m; b = mid2; break;
      }
    }

    return new Color(
      0xff,
      Convert.ToByte(r * 255.0f),
      Convert.ToByte(g * 255.0f),
      Convert.ToByte(b * 255.0f)
    );
  }

  /// <summary>
  /// Entries that fail to parse are skipped, so the result can be shorter than the input. Returns
  /// true only when at least one colour parsed; a null array gives an empty result and false.
  /// </summary>
  public static bool TryParseEach(string[] hexes, out IReadOnlyArray<Color> colors) {
    if (hexes is null) {
      colors = ReadOnlyArray<Color>.Empty;
      return false;
    }

    var list = new System.Collections.Generic.List<Color>();

    foreach (var hex in hexes) {
      if (Color.TryParse(hex, out Color color)) {
        list.Add(color);
      }
    }

    colors = list.AsReadOnlyArray();

    return colors.Count > 0;
  }

  public static bool TryParse(string hex, out Color color) {
    byte alpha = 0, red = 0, green = 0, blue = 0;

    if (!Color.TryGetBytes(hex, ref alpha, ref red, ref green, ref blue)) {
      color = default;
      return false;
    }

    color = new Color(alpha, red, green, blue);
    return true;
  }

  private static readonly Random Rng = new Random();

  /// <summary>
  /// Channels are independent uniform draws. Opacity is a random 0..255 value clamped into
  /// [minOpacity, maxOpacity], so the defaults give 255. Dark picks (sum under 1) are doubled and
  /// light picks (sum over 2) halved, so 0.2, 0.3, 0.1 becomes 0.4, 0.6, 0.2.
  /// </summary>
  public static Color Random(byte minOpacity = 0xff, byte maxOpacity = 0xff) {
    var r = Rng.NextDouble();
    var b = Rng.NextDouble();
    var g = Rng.NextDouble();

    var o = Math.Max((double)minOpacity, Math.Min((double)maxOpacity, Rng.NextDouble() * 255));

    // Color doesn't fade completely to black when it becomes darker
    if (r + g + b < 1) {
      r = Math.Min(1.0, r * 2);
      g = Math.Min(1.0, g * 2);
      b = Math.Min(1.0, b * 2);
    }

    // Color doesn't fade completely to white when it becomes lighter
    else if (r + g + b > 2) {
      r /= 2;
      g /= 2;
      b /= 2;
    }

    return new Color((byte)o, (byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
  }

  public static bool operator ==(Color obj1, Color obj2) => obj1.A == obj2.A && obj1.B == obj2.B && obj1.G == obj2.G && obj1.R == obj2.R;
  public static bool operator !=(Color obj1, Color obj2) => !(obj1 == obj2);

  /// <summary>
  /// Multiplies the channels as fractions of 255 and truncates. 255 × x stays x, so White times c
  /// is c; 128 × 128 / 255 = 64.25 gives 64.
  /// </summary>
  public static Color operator *(Color c1, Color c2) => new Color(
    (byte)(c1.A * c2.A / 255.0f),
    (byte)(c1.R * c2.R / 255.0f),
    (byte)(c1.G * c2.G / 255.0f),
    (byte)(c1.B * c2.B / 255.0f)
  );

  public string AccessibilityCaption => "Color " + this.AccessibilityCaptionRgb + "; " + this.AccessibilityCaptionHex;

  public string AccessibilityCaptionRgb {
    get {
      var caption = $"RGB={this.R}, {this.G}, {this.B}";

      if (this.A < 255) {
        caption += $", Alpha={this.A}";
      }

      return caption;
    }
  }

  public string AccessibilityCaptionHex {
    get {
      // Spaces out each hex character and strips the '#': "#FF0000" becomes "F F 0 0 0 0". The
      // inserts below then put commas after the red and green pairs, giving "Hex value=# F F, 0 0,
      // 0 0".
      var hex = this.Hex.Aggregate(string.Empty, (j, i) => $"{j}{i} ").Trim('#', ' ');

      if (hex.Length > 11 && hex.StartsWith("F F ")) {
        hex = hex.Substring(4);
      }

      hex = hex.Insert(7, ",").Insert(3, ",");

      return "Hex value=# " + hex;
    }
  }

  public int Argb => this.ToArgb();
  public string Hex => this.ToHex();
}
