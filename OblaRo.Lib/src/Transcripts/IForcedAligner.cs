/*
 * Produces a Transcription from a TranscriptionSource asynchronously, logging to a line sink and
 * reporting through an execution status; the second overload adds an optional TimeRange.
 */
using OblaRo.Threading;

namespace OblaRo.Transcripts;

public interface IForcedAligner
{
    Task<Transcription> Align(TranscriptionSource syncSource, ILineSink log, IExecutionStatus status);
    Task<Transcription> Align(TranscriptionSource syncSource, TimeRange? transcriptTimeRange, ILineSink log, IExecutionStatus status);
}
