namespace OblaRo.Collections;

/// <summary>
/// A changing collection that hands out read-only snapshots of its items.
/// </summary>
public interface IHasReadOnly
{
    IReadOnlyArray ReadOnly { get; }
}

public interface IHasReadOnly<out T> : IHasReadOnly
{
    new IReadOnlyArray<T> ReadOnly { get; }
}
