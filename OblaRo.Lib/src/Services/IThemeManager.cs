/*
 * Selects a theme by name from the listed Themes and exposes read-only colours for highlights, the
 * presentation on-air and off-air indicators and their backgrounds, and the status bar pattern.
 */
using OblaRo.Drawing;

namespace OblaRo.Services
{
    public interface IThemeManager
    {
        string[] Themes { get; }
        string CurrentTheme { get; set; }
        Color HighlightColor { get; }
        Color Presentation_OnAirIndicatorColor { get; }
        Color Presentation_OffAirIndicatorColor { get; }
        Color Presentation_OnAirIndicator_BackgroundColor { get; }
        Color Presentation_OffAirIndicator_BackgroundColor { get; }
        Color StatusBar_PresentationPatternColor { get; }
    }
}
