/*
 * A lock object that remembers its owner and includes it in its diagnostic string.
 */
using OblaRo.Extensions;

namespace OblaRo.Utils
{
    public class OwnedLock
    {
        public OwnedLock(object owner)
        {
            Owner = owner;
        }

        public object Owner { get; }

        public override string ToString() => this.ToDiagnostic(Owner);
    }
}
