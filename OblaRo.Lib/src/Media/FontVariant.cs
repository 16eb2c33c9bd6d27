/*
 * Weights take one bit each in bits 0 to 8 and Italic takes bit 12, so they combine: BoldItalic is
 * 32 | 4096 = 4128. Regular is zero, meaning no bit is set.
 */
using System;

namespace OblaRo.Media;

[Flags]
public enum FontVariant
{
    Regular = 0,
    Normal = Regular,

    Thin = 1 << 0,
    ExtraLight = 1 << 1,
    Light = 1 << 2,
    Medium = 1 << 3,
    SemiBold = 1 << 4,
    Bold = 1 << 5,
    ExtraBold = 1 << 6,
    Black = 1 << 7,
    ExtraBlack = 1 << 8,

    Italic = 1 << 12,
    ExtraLightItalic = ExtraLight | Italic,
    LightItalic = Light | Italic,
    SemiBoldItalic = SemiBold | Italic,
    BoldItalic = Bold | Italic,
    BlackItalic = Black | Italic
}
