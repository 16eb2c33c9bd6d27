/*
 * Pools a fixed set of workers behind a semaphore whose count tracks the idle workers in the
 * queue. Get waits on the semaphore and then dequeues; Put and PutNew enqueue and then release.
 * PutNew starts a fresh worker from the stored resources and graph path in place of one handed
 * out. Dispose stops only the workers that are currently queued.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace OblaRo.Transcripts.Gentle;

public sealed class KaldiWorkerQueue : IDisposable, IKaldiWorkerQueue
{
    private readonly ConcurrentQueue<KaldiWorker> _queue = new ConcurrentQueue<KaldiWorker>();
    private readonly SemaphoreSlim _sem;
    private bool _disposed;
    private IKaldiResources _resources;
    private string _hclgPath;

    private ILineSink _kaldiLogger;

    public KaldiWorkerQueue(IEnumerable<KaldiWorker> workers, IKaldiResources resources, string hclgPath, ILineSink kaldiLogger = null)
    {
        if (workers is null) throw new ArgumentNullException(nameof(workers));

        _resources = resources;
        _hclgPath = hclgPath;
        _kaldiLogger = kaldiLogger;

        int count = 0;
        foreach (KaldiWorker w in workers)
        {
            if (w is null)
            {
                throw new ArgumentException("Worker cannot be null.", nameof(workers));
            }
            _queue.Enqueue(w);
            count++;
        }

        if (count == 0)
        {
            throw new ArgumentException("At least one worker required.", nameof(workers));
        }

        // Initial and maximum counts both equal the worker count, and a Release beyond the maximum
        // throws SemaphoreFullException.
        _sem = new SemaphoreSlim(count, count);
    }

    public KaldiWorker Get(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        // Blocks until a worker is free, or throws OperationCanceledException once the token is
        // cancelled.
        _sem.Wait(ct);

        if (_queue.TryDequeue(out KaldiWorker w))
        {
            return w;
        }

        // Should not happen, release and throw
        _sem.Release();
        throw new InvalidOperationException("KaldiQueue: failed to dequeue worker.");
    }

    public void Put(KaldiWorker kaldi)
    {
        ThrowIfDisposed();
        if (kaldi is null) throw new ArgumentNullException(nameof(kaldi));
        _queue.Enqueue(kaldi);
        _sem.Release();
    }

    /// <summary>
    /// Each call adds one permit, so it has to balance an earlier Get. The new process uses the
    /// same model, graph and logger as the rest.
    /// </summary>
    public void PutNew()
    {
        ThrowIfDisposed();
        var kaldi = new KaldiWorker(_resources.NnetGpuPath, _hclgPath, _resources.WorkerPath, _kaldiLogger); // make a replacement

        if (kaldi is null) throw new ArgumentNullException(nameof(kaldi));
        _queue.Enqueue(kaldi);
        _sem.Release();
    }

    public int Count
    {
        get { ThrowIfDisposed(); return _queue.Count; }
    }

    /// <summary>
    /// Workers currently handed out are not in the queue and are left to their holders.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        // Stop/dispose any remaining worker in queue
        while (_queue.TryDequeue(out KaldiWorker w))
        {
            try { w.Stop(); } catch { /* ignore */ }
            try { w.Dispose(); } catch { /* ignore */ }
        }
        _sem.Dispose();
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(KaldiWorkerQueue));
        }
    }

    /// <summary>
    /// Starts nthreads processes up front, each loaded with the same model folder and graph; the
    /// default is 4.
    /// </summary>
    public static KaldiWorkerQueue Build(IKaldiResources resources, string hclgPath, int nthreads = 4, ILineSink kaldiLogger = null)
    {
        if (resources is null) throw new ArgumentNullException(nameof(resources));
        if (nthreads <= 0) throw new ArgumentOutOfRangeException(nameof(nthreads));

        var workers = new List<KaldiWorker>(capacity: nthreads);
        for (int i = 0; i < nthreads; i++)
        {
            var w = new KaldiWorker(resources.NnetGpuPath, hclgPath, resources.WorkerPath, kaldiLogger);
            workers.Add(w);
        }
        return new KaldiWorkerQueue(workers, resources, hclgPath, kaldiLogger);
    }

}
