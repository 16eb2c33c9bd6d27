namespace OblaRo.Models;

/// <summary>
/// The level-three media of a level-two media that has none.
/// </summary>
public interface IL3None : IL3Media
{
}
