/*
 * Provides two dispose-once base classes that share one pattern. Dispose holds SyncLock only long
 * enough to claim disposal, runs the virtual Dispose(true) outside the lock, then marks the
 * instance disposed and suppresses finalization. DisposableObject builds this on an observable
 * object. Disposable stands alone, creating its own lock and adding a finalizer that logs
 * instances that were never disposed. Disposer publicly exposes IsDisposed.
 */
using OblaRo.Extensions;

namespace OblaRo;

public abstract class DisposableObject : ObservableObject, IDisposable
{
  private bool IsDisposing { get; set; }
  protected bool IsDisposed { get; private set; }

  public void Dispose()
  {
    // Ensure we only dispose once
    using (TimedLocker.Lock(SyncLock, true))
    {
      // A repeated or overlapping call returns here without disposing again.
      if (IsDisposed || IsDisposing) return;
      IsDisposing = true;
    }

    Dispose(true);

    IsDisposed = true;
    IsDisposing = false;
    GC.SuppressFinalize(this);
  }

  protected void ThrowIfDisposed()
  {
    if (IsDisposed)
    {
      Guard.Throw(new InvalidOperationException($"Instance has already been disposed. ({this})"));
    }
  }

  protected virtual void Dispose(bool disposing) { }
}


public class Disposer : Disposable
{
  public new bool IsDisposed => base.IsDisposed;
}


public class Disposable : IDisposable
{
  private bool IsDisposing { get; set; }
  protected bool IsDisposed { get; private set; }
  protected readonly object SyncLock;

  public Disposable()
    => SyncLock = new();

  ~Disposable()
    => Log.DebugOut("fix I wasn't disposed; " + this);

  public override string ToString()
    => this.ToDiagnostic();

  public void Dispose()
  {
    // Ensure we only dispose once
    using (TimedLocker.Lock(SyncLock, true))
    {
      if (IsDisposed || IsDisposing) return;
      IsDisposing = true;
    }

    Dispose(true);

    IsDisposed = true;
    IsDisposing = false;
    GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) { }
}
