namespace OblaRo.Collections;

/// <summary>
/// A read-only array that disposes each of its items when it is disposed.
/// </summary>
public interface IDisposableReadOnlyArray<out T> : IReadOnlyArray<T>, IDisposable
    where T : IDisposable
{
}
