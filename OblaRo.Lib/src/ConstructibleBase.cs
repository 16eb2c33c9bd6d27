/*
 * Implements Clone by filling a blank CloneEmpty instance through CopyTo.
 */
namespace OblaRo;

public abstract class ConstructibleBase<TBase> : CopyableObject<TBase>, IConstructibleBase<TBase>
  where TBase : ConstructibleBase<TBase>
{
  public abstract TBase CloneEmpty();

  public override TBase Clone(bool deepCopy = false)
  {
    // Create a new instance
    TBase clone = CloneEmpty();
    // Rejects a null CloneEmpty result before CopyTo is reached.
    Guard.IsNotNull(clone);

    CopyTo(clone, deepCopy);
    return clone;
  }
}
