namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// The Transcripts tab of the media bar.
/// </summary>
public interface ITranscriptsTabViewModel : IMediaTabViewModel
{
}
