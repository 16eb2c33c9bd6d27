/*
 * Nine anchor positions, numbered 1 to 9 row by row from top left, with None as 0.
 */
namespace OblaRo.Settings
{
    public enum AnchorPoint
    {
        None = 0,
        TopLeft = 1,
        TopCenter = 2,
        TopRight = 3,
        MidLeft = 4,
        MidCenter = 5,
        MidRight = 6,
        BotLeft = 7,
        BotCenter = 8,
        BotRight = 9
    }
}
