namespace OblaRo;

/// <summary>
/// Counts the references held on a resource: the first reference sets it up, the last one
/// released tears it down.
/// </summary>
public interface IReferenceCounter
{
    /// <summary>
    /// Adds a reference, which is removed when the returned object is disposed.
    /// </summary>
    IDisposable HoldReference(CancellationToken token = default);

    /// <summary>
    /// Adds a reference only when there is one already, so the resource is never set up for it.
    /// </summary>
    bool TryHoldReferenceIfAny(out IDisposable? held);

    void AddReference(CancellationToken token = default);

    void RemoveReference();
}

/// <summary>
/// A <see cref="IReferenceCounter"/> whose set up and tear down run asynchronously.
/// </summary>
public interface IReferenceCounterAsync
{
    bool TryHoldReferenceIfAny(out System.IAsyncDisposable? held);

    Task AddReference(CancellationToken token = default);

    Task RemoveReference();
}
