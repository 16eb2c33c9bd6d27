namespace OblaRo.Models;

/// <summary>
/// The child type of media that have no child media.
/// </summary>
public interface INoMedia : IL3Media, IL4Media
{
}
