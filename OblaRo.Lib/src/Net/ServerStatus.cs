using System;

namespace OblaRo.Net;

/// <summary>
/// Status of the remote server.
/// </summary>
/// <remarks>
/// This status value is a 32 bit field subdivided into two parts.
/// Bits 30-8 indicate the server that could not be contacted (one bit per server).
/// Bits 7-0 represent the status: bit 0 is the known status, bits 7-1 represent problems.
///
/// The flags are implemented as (1 << ordinal) so that they can be OR'd or AND'd
/// and used as a bitfield.
/// </remarks>
[Flags]
public enum ServerStatus {
	/// <summary>
	/// Server status is unknown.
	/// </summary>
	Unknown = 0,

	/// <summary>
	/// Server is available and OK.
	/// </summary>
	Ok = 1,

#region - Masks/Flags for bit ranges -

	/// <summary>
	/// Mask bits 8-30.
	/// </summary>
	Mask_Server = 0x7FFFFF00,

	/// <summary>
	/// Cannot contact OblaRo license activation/generation server.
	/// </summary>
	Flag_Server_LicenseActivation = 1 << 8,

	/// <summary>
	/// Cannot contact OblaRo license validation/platform authentication server.
	/// </summary>
	Flag_Server_LicenseValidation = 1 << 9,

	/// <summary>
	/// Cannot contact OblaRo license management/payment server.
	/// </summary>
	Flag_Server_LicenseManagement = 1 << 10,

	/// <summary>
	/// Cannot contact OblaRo website.
	/// </summary>
	Flag_Server_OblaRoWebsite = 1 << 16,

	/// <summary>
	/// Cannot contact OblaRo downloads website.
	/// </summary>
	Flag_Server_DownloadsWebsite = 1 << 17,

	/// <summary>
	/// Cannot contact OblaRo support website.
	/// </summary>
	Flag_Server_SupportWebsite = 1 << 18,

#endregion

	/// <summary>
	/// Mask bits 0-7.
	/// </summary>
	/// <remarks>
	/// Bit 7 is the left most bit and bit 0 is the right most bit.
	/// Bits 6-2 are unused but reserved for future use.
	/// </remarks>
	Mask_Status = 0xFF,

	/// <summary>
	/// Bit 0 is the current well-known status: 1 = Ok or 0 = Unknown.
	/// 
	/// We use the constant values 1 and 0 instead of (1 << 0) and (0 << 0) for clarity.
	/// </summary>
	Flag_Status_Known = 1,

	/// <summary>
	/// Bits 7-1 track problems a well-known status.
	/// </summary>
	Mask_Status_Problem = ~Flag_Status_Known & 0xFF,

	/// <summary>
	/// Server is unreachable.
	/// </summary>
	Flag_Status_Unreachable = 1 << 1,

	/// <summary>
	/// Server is available but has an unspecified problem (usually a transitory server issue).
	/// </summary>
	Flag_Status_OtherProblem = 1 << 7,
}
