/*
 * Default and Top both equal 0, so the two cannot be told apart once stored, and Middle is 1.
 */
namespace OblaRo.Settings
{
    public enum ScrollingTextCurrentLinePosition
    {
        Default = 0,
        Top = 0,
        Middle = 1
    }
}
