namespace OblaRo.Models;

/// <summary>
/// A level-one media record that plays audio and video, such as an audiovisual or a deposition.
/// </summary>
public interface IAudiovisualRecord : IL1MediaWithFile
{
}
