/*
 * CMS data attribute bits; None is zero.
 */
using System;

namespace OblaRo.Models;

[Flags]
public enum CmsDataAttributes
{
    None = 0,
    IsExternal = 1 << 0,
}
