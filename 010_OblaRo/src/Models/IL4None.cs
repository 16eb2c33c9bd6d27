namespace OblaRo.Models;

/// <summary>
/// The level-four media of a level-three media that has none.
/// </summary>
public interface IL4None : IL4Media
{
}
