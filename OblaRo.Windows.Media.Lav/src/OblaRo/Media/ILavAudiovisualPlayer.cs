namespace OblaRo.Media;

/// <summary>
/// The video player that plays media through the LAV DirectShow filters.
/// </summary>
public interface ILavAudiovisualPlayer : IWpfAudiovisualPlayer
{
}
