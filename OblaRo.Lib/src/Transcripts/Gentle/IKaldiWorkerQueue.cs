/*
 * Disposable queue of KaldiWorker items with a cancellable Get, Put, PutNew and a Count.
 */
namespace OblaRo.Transcripts.Gentle;

public interface IKaldiWorkerQueue : IDisposable
{
    KaldiWorker Get(CancellationToken ct = default);
    void Put(KaldiWorker kaldi);
    void PutNew();
    int Count  { get; }
}
