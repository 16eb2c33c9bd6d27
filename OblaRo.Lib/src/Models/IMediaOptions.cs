namespace OblaRo.Models;

/// <summary>
/// The options stored with a media record.
/// </summary>
public interface IMediaOptions
{
}
