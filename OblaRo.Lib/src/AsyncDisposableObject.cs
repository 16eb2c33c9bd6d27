/*
 * DisposeAsync awaits the overridable DisposeAsyncCore, a no-op by default, then suppresses
 * finalization.
 */
namespace OblaRo;

public abstract class AsyncDisposableObject : ObservableObject, System.IAsyncDisposable
{
  public async ValueTask DisposeAsync()
  {
    await DisposeAsyncCore();

    GC.SuppressFinalize(this);
  }

  protected virtual ValueTask DisposeAsyncCore()
    => default;
}
