using OblaRo.Drawing;

namespace OblaRo.Models;

/// <summary>
/// A record shown in a color of its own, such as a highlighter.
/// </summary>
public interface IHasColor
{
    Color Color { get; set; }
}
