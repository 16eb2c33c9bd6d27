/*
 * Font weights on the numeric 100–900 scale used by CSS and OpenType, extended to 1000.
 */
namespace OblaRo.Graphics.Text
{
    public enum TextWeight
    {
        Thin = 100,
        ExtraLight = 200,
        Light = 300,
        Normal = 400,
        Medium = 500,
        SemiBold = 600,
        Bold = 700,
        ExtraBold = 800,
        Black = 900,
        ExtraBlack = 1000
    }
}
