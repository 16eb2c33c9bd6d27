/*
 * Flags for which records to prefetch. NextPreviousSelf combines all three bits: 1 | 2 | 4 = 7.
 */
using System;

namespace OblaRo.Services
{
    [Flags]
    public enum PrefetchMode
    {
        None = 0,
        Self = 1,
        NextSibling = 2,
        PreviousSibling = 4,
        NextPreviousSiblings = NextSibling | PreviousSibling,
        NextPreviousSelf = Self | NextPreviousSiblings
    }
}
