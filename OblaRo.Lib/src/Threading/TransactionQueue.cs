/*
 * Runs queued work items one at a time on a dedicated thread, grouping them by transaction id so
 * that items of the transaction in progress are picked before others. Enqueue and Dequeue change
 * the shared list under SyncLock. The thread started by Start polls that list, waits for each
 * item's Run task, then clears Current. Stop ends the loop after the running item, and errors
 * raised by the running work are forwarded through WorkErrored.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Services;

namespace OblaRo.Threading;
// ===============================================================

public class TransactionQueue: ObservableObject
{
  public event EventHandler<WorkErrorEventArgs> WorkErrored;

  private TaskCompletionSource                _startPromise;
  private TaskCompletionSource                _stopPromise;
  private readonly List<TransactionQueueEntry>       _queue = new();
  private readonly bool                       _allowConcurrentTransactions;
  private readonly bool                       _useBackgroundThread;
  private Thread                              _processingThread;

  public TransactionQueue(bool allowConcurrentTransactions = false, bool useBackgroundThread = false)
  {
    _allowConcurrentTransactions = allowConcurrentTransactions;
    _useBackgroundThread         = useBackgroundThread;
  }

  public void Enqueue(IWork work, int transactionId)
  {
    using var lk = TimedLocker.Lock(SyncLock, true);
    var       q  = new TransactionQueueEntry(work, transactionId);
    _queue.Add(q);
  }

  /// <summary>
  /// Removes every pending entry of the transaction. If that transaction is in progress, it also
  /// resets CurrentTransactionId to 0, so a non-concurrent queue may move on to another
  /// transaction.
  /// </summary>
  public void Dequeue(int transactionId)
  {
    using var lk = TimedLocker.Lock(SyncLock, true);
    _queue.RemoveAll(q => q.TransactionId == transactionId);
    if (CurrentTransactionId == transactionId)
    {
      CurrentTransactionId = 0;
    }
  }

  /// <summary>
  /// Repeated calls return the first call's task without starting a second thread; the task
  /// completes once Run begins on the new thread.
  /// </summary>
  public Task Start()
  {
    using (var _ = TimedLocker.Lock(SyncLock, false))
    {
      if (_startPromise != null)
      {
        return _startPromise.Task;
      }

      _startPromise = new TaskCompletionSource();
    }

    _processingThread        = new Thread(Run);
    var concurrentSuffix = _allowConcurrentTransactions ? "C" : "";
    var backgroundSuffix = _useBackgroundThread ? "B" : "";
    _processingThread.Name         = $"OblaRo Transaction Queue Thread [{concurrentSuffix}{backgroundSuffix}]";
    _processingThread.IsBackground = _useBackgroundThread;
    _processingThread.Start();

    return _startPromise.Task;
  }
  /// <summary>
  /// Throws if Start was never called. The stop task completes only after the processing thread has
  /// joined, and the loop checks _stopPromise only between items, so an item already running
  /// finishes first.
  /// </summary>
  public Task Stop()
  {
    using (var _ = TimedLocker.Lock(SyncLock, false))
    {
      if (_startPromise == null)
      {
        throw new InvalidOperationException();
      }
      if (_stopPromise != null)
      {
        return _stopPromise.Task;
      }

      _stopPromise = new TaskCompletionSource();

      Task.Run(() =>
      {
        _processingThread?.Join();
        _stopPromise.TrySetResult();
      });
    }

    return _stopPromise.Task;
  }

  private void Run()
  {
    try
    {
      _startPromise?.TrySetResult();
      RunInternal();
    }
    catch (Exception ex)
    {
      // If the loop dies, a pending Stop task faults with the same exception instead of
      // completing.
      _stopPromise?.TrySetException(ex);
      Log.Handle(ex, LogAspect.Guard_UnhandledErrors, false);
      Log.Error("A fatal error has brought down a transaction queue." + Str.Nl2+"This is bad. Please report the error and close and relaunch the app.", LogAspect.Guard_UnhandledErrors);
    }
  }
  private void RunInternal()
  {
    while (_stopPromise == null)
    {
      // The unlocked count check avoids taking the lock while idle; it is repeated under the lock
      // before the list is touched.
      if (_queue.Count > 0)
      {
        using var lk = TimedLocker.Lock(SyncLock, false);
        if (_queue.Count > 0)
        {
          var i = 0;
          // Example: with transaction 5 in progress and the queue holding [7, 5], index 1 is
          // chosen, so 5 continues. With only [7] left, FindIndex gives -1. A concurrent queue
          // then takes 7, while a non-concurrent one leaves it waiting until Dequeue(5) resets the
          // current id.
          if (CurrentTransactionId > 0)
          {
            i = _queue.FindIndex(q => q.TransactionId == CurrentTransactionId);
          }
          if (i < 0 && _allowConcurrentTransactions)
          {
            i = 0;
          }
          if (i >= 0)
          {
            Current              = _queue[i];
            CurrentTransactionId = Current.TransactionId;
            _queue.RemoveAt(i);
          }
        }
      }

      if (Current == null)
      {
        Thread.Sleep(10);
        continue;
      }

      var start = DateTime.Now;
      var txnId = Current.TransactionId;
      LogToFile("TX BEGIN", txnId);
      var work = Current.Work;
      try
      {
        work.Errored += Work_Errored;
        // Blocks this thread until the work's task ends, which keeps items from overlapping.
        work.Run().Wait();
      }
      catch (Exception ex)
      {
        LogToFile($"TX ERROR: '{ex.GetBaseException().Message}'", txnId);
      }
      finally
      {
        work.Errored -= Work_Errored;
        using (var lk = TimedLocker.Lock(SyncLock, false))
        {
          Current = null;
        }
        LogToFile("TX END", txnId, DateTime.Now - start);
      }
    }
  }
  private void LogToFile(string message, int id, TimeSpan? duration = null)
  {
    const string FILE_PATH = @"Z:\Temp\Sample Case\oc_dbase.log.txt";
    var id2 = $"TxnId: {id}";
    Log.ToFile(message, id2, duration, _processingThread?.Name, FILE_PATH);
  }

  /// <summary>
  /// Includes the item currently running, so two pending entries plus one in progress report 3.
  /// </summary>
  public int  Count  { get { using var lk = TimedLocker.Lock(SyncLock, false); var n = _queue.Count; if (Current != null) { n++; } return n; } }
  public int  ThreadId => _processingThread?.ManagedThreadId ?? 0;

  private TransactionQueueEntry Current                 { get; set; }
  private int                   CurrentTransactionId    { get; set; }

  private void Work_Errored(object sender, WorkErrorEventArgs e)
  {
    var errored = WorkErrored;
    if (errored != null)
    {
      var work = Current?.Work;
      if (ReferenceEquals(work, sender))
      {
        errored(this, e);
      }
    }
  }
}
