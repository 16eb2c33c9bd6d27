namespace OblaRo;

/// <summary>
/// An object held by an owner, such as a collection owned by the object that contains it.
/// </summary>
public interface IHasOwner
{
    object? Owner { get; }
}

public interface IHasOwner<out TOwner> : IHasOwner
{
    new TOwner Owner { get; }
}
