/*
 * Status is split into bit bands: the low byte for progress, the next byte for fatal errors, the
 * third byte for warnings.
 */
namespace OblaRo.Models;

[Flags]
public enum MediaRegistrationStatus
{
    NoStatus = 0,

    StatusMask = 0xFF,
    Ok = 1 << 0,
    Waiting = 1 << 1,
    Processing = 1 << 2,

    FatalErrorMask = 0xFF00,
    FatalFileErrorMask = 0x0F00,
    FileInvalid = 1 << 8,
    FileMissing = 1 << 9,
    FileFormatNotSupported = 1 << 10,
    FileEncryptionNotSupported = 1 << 11,

    /// <summary>
    /// 0xC000 covers only bits 14 and 15, which also lie inside FatalErrorMask.
    /// </summary>
    FatalIdErrorMask = 0xC000,
    IdConflictWithNew = 1 << 14,
    IdInvalid = 1 << 15,

    WarningMask = 0xFF0000,
    IdConflictWithExisting = 1 << 16,
    BatesConflict = 1 << 22,
    BatesInvalid = 1 << 23,
}
