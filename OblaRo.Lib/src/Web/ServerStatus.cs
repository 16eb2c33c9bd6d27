/*
 * Packs a server into bits 8 to 30 and its status into the low byte of one flags value; Ok and
 * Flag_Status_Known share the value 1.
 */
using System;

namespace OblaRo.Web;

[Flags]
public enum ServerStatus
{
    Unknown                       = 0,

    Ok                            = 1,

    Mask_Server                   = 0x7FFFFF00,

    Flag_Server_LicenseActivation = 1 << 8,
    Flag_Server_LicenseValidation = 1 << 9,
    Flag_Server_LicenseManagement = 1 << 10,
    Flag_Server_OblaRoWebsite      = 1 << 16,
    Flag_Server_DownloadsWebsite  = 1 << 17,
    Flag_Server_SupportWebsite    = 1 << 18,
    Flag_Server_OblaRoWebApi       = 1 << 19,

    Mask_Status                   = 0xFF,

    Flag_Status_Known             = 1,

    /// <summary>
    /// Covers bits 1 to 7: for Flag_Server_OblaRoWebApi | Flag_Status_Unreachable (0x80002),
    /// masking gives 2, a problem.
    /// </summary>
    Mask_Status_Problem           = 0xFE,
    Flag_Status_Unreachable       = 2,
    Flag_Status_OtherProblem      = 1 << 7
}
