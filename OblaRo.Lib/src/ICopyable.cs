namespace OblaRo;

/// <summary>
/// An object that can be cloned, and copied onto another object of its type.
/// </summary>
public interface ICopyable<T> : ICanClone<T>, ICanCopyTo<T>
{
}

public interface ICopyableObject<TSelf> : IObservableObject, ICopyable<TSelf>
{
}

/// <summary>
/// A copyable object that can create an empty instance of its type, which a clone is copied into.
/// </summary>
public interface IConstructibleBase<TBase> : ICopyableObject<TBase>
{
    TBase CloneEmpty();
}
