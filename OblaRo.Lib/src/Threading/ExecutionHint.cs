/*
 * Bit flags that combine; None is zero and the others take bits 0 and 1.
 */
namespace OblaRo.Threading;

[Flags]
public enum ExecutionHint
{
    None         = 0,
    IsLongRunning= 1 << 0,
    HasResults   = 1 << 1,
}
