/*
 * Declares typed Clone and CopyTo; the untyped ICanClone.Clone just forwards to the typed Clone.
 */
namespace OblaRo;

public abstract class CopyableObject<TSelf> : ObservableObject, ICopyableObject<TSelf>
  where TSelf : CopyableObject<TSelf>
{
  object ICanClone.Clone(bool deepCopy) => Clone(deepCopy);
  public abstract TSelf Clone(bool deepCopy = false);

  public abstract void CopyTo(TSelf destination, bool deepCopy = false);
}
