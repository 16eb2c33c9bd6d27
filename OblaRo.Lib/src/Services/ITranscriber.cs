/*
 * Turns audio into lists of transcribed remarks over a TimeRange. It works either from an
 * audiovisual path directly or from a TranscriptionSource produced by PrepareAudio. Progress and
 * cancellation go through IExecutionStatus, and events report individual remarks and words.
 * GetMissingResources reports transcriber resources that are absent.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.Services;

public interface ITranscriber : System.IAsyncDisposable
{
    event EventHandler<TranscribedRemarkEventArgs> TranscribedRemark;
    event EventHandler<TranscribedWordEventArgs> TranscribedWord;

    Task<TranscriptionSource> PrepareAudio(string inputPath, string outputPath, TimeRange range, IExecutionStatus status);
    Task<List<TranscribedRemark>> Transcribe(string audiovisualPath, TimeRange range, IExecutionStatus status);
    Task<List<TranscribedRemark>> Transcribe(TranscriptionSource source, IExecutionStatus status);
    IReadOnlyCollection<TranscriberResource> GetMissingResources();
}
