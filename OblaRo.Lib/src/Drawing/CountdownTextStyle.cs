namespace OblaRo.Drawing;

/// <summary>
/// The text style of countdown text, which takes its timing from the countdown text settings
/// rather than the scrolling text settings.
/// </summary>
public class CountdownTextStyle : TextStyle
{
    public override Style CloneEmpty()
    {
        return new CountdownTextStyle();
    }
}
