/*
 * Gives CloneEmpty a new, default-constructed instance of TSelf, which the new() constraint makes
 * possible.
 */
namespace OblaRo
{
    public abstract class ConstructibleObject<TSelf> : ConstructibleBase<TSelf>
        where TSelf : ConstructibleObject<TSelf>, new()
    {
        public override TSelf CloneEmpty()
        {
            var result = new TSelf();

            // Checks that TSelf matches this object's runtime type, which a further subclass or a
            // mismatched TSelf would break.
            Guard.IsTrue(result.GetType() == this.GetType(), "isSameType");

            return result;
        }
    }
}
