/*
 * Media tree view model that also exposes a transcript toolkit.
 */
using OblaRo.Transcripts;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.ViewModels.Designations;

public interface IDesignationsTreeViewModel :
    IMediaTreeViewModel
{
    ITranscriptToolkit TranscriptToolkit { get; }
}
