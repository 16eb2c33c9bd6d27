/*
 * Media load states as bits. None and Unknown are zero, while NotLoaded is bit 0, so the two
 * differ.
 */
using System;

namespace OblaRo.Media;

[Flags]
public enum MediaStatus
{
    Unknown = 0,
    None = Unknown,
    NotLoaded = 1 << 0,

    Loaded = 1 << 1,
    Loading = 1 << 2,
    Missing = 1 << 3,
    Unloading = 1 << 4,
    Reloading = 1 << 5,
    Enhancing = 1 << 6,

    Error = 1 << 7
}
