/*
 * A single shared Disposable whose Dispose releases no resources.
 */
namespace OblaRo;

public static class EmptyDisposable
{
  public static IDisposable Instance { get; } = new Disposable();
}
