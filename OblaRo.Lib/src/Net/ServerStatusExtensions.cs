#nullable enable


using OblaRo.Collections;
using OblaRo.Data;

#nullable restore

namespace OblaRo.Net;

/// <summary>
/// All three bit tests must be nonzero for the result to be true.
/// </summary>
public static class ServerStatusExtensions
{
    /// <summary>
    /// Returns <c>true</c> when the server status is OK and supports license activation,
    /// but a problem is currently flagged.
    /// </summary>
    public static bool IsLicenseActivationUnavailable(this ServerStatus s) =>
        (s & ServerStatus.Ok) != 0 &&
        (s & ServerStatus.Flag_Server_LicenseActivation) != 0 &&
        (s & ServerStatus.Mask_Status_Problem) != 0;
}
