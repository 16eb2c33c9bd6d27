using System.Collections;

namespace OblaRo.Collections;

/// <summary>
/// An immutable, indexable snapshot of items whose type is not known to the reader.
/// </summary>
public interface IReadOnlyArray : ICollection, ICanBeEmpty
{
    object? this[int index] { get; }

    bool IsEmpty { get; }
}

/// <summary>
/// An immutable, indexable snapshot of items; a reader may enumerate it on any thread.
/// </summary>
public interface IReadOnlyArray<out T> : IReadOnlyList<T>, IReadOnlyArray
{
    new int Count { get; }

    new T this[int index] { get; }
}
