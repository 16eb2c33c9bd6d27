/*
 * Gives event arguments an equivalence check that, unless overridden, holds only for the very same
 * instance, whatever the tolerance.
 */
using System;

namespace OblaRo
{
    public abstract class EquivalenceEventArgs : EventArgs, IEquivalence
    {
        public bool IsEquivalent(object other) => IsEquivalent(other, Tolerance.DefaultOffset);

        public virtual bool IsEquivalent(object other, Tolerance tolerance)
        {
            return other == this;
        }
    }
}
