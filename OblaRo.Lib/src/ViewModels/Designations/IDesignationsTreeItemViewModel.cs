/*
 * Tree record item that also exposes a transcript toolkit.
 */
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations;

public interface IDesignationsTreeItemViewModel :
    ITreeRecordViewModel
{
    ITranscriptToolkit TranscriptToolkit { get; }
}
