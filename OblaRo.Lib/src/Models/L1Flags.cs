/*
 * L1 record flags: IsHidden is bit 0 (1), IsFileShared bit 3 (8).
 */
namespace OblaRo.Models;

[Flags]
public enum L1Flags
{
    IsHidden = 1 << 0,
    IsFileShared = 1 << 3,
}
