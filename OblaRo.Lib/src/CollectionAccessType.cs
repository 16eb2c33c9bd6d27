/*
 * Flags describing collection access; UpdatedContent includes the ModifyExistingContent bit.
 */
using System;

namespace OblaRo
{
    [Flags]
    public enum CollectionAccessType
    {
        None = 0,
        Read = 1 << 0,
        ModifyExistingContent = 1 << 1,
        UpdatedContent = 1 << 1 | 1 << 2
    }
}
