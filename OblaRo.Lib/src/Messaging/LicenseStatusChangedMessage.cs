/*
 * An async message carrying a LicenseStatus value that is fixed at construction.
 */
using OblaRo.Licensing;

namespace OblaRo.Messaging;

public class LicenseStatusChangedMessage(LicenseStatus status) : AsyncMessage
{
    public LicenseStatus Status { get; } = status;
}
