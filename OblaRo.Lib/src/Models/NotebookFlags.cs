/*
 * Combinable notebook bits; None is 0, and IsMedia | IsSmart gives 9.
 */
namespace OblaRo.Models;

[Flags]
public enum NotebookFlags
{
    None = 0,
    IsMedia = 1 << 0,
    IsTargetNotebook = 1 << 1,
    IsNative = 1 << 2,
    IsSmart = 1 << 3,
    IsSynchChild = 1 << 4,
}
