/*
 * GPU acceleration state with fixed values 0 to 4; Unknown is 0.
 */
namespace OblaRo.Services;

public enum GpuAccelerationStatus
{
    Unknown = 0,
    NotSupported = 1,
    SupportedAndPartiallyEnabled = 2,
    SupportedAndFullyEnabled = 3,
    SupportedButDisabled = 4,
}
