/*
 * Declares three barcode part kinds, with Digit as the zero value.
 */
namespace OblaRo;

public enum BarcodePart
{
    Digit,
    Separator,
    Other
}
