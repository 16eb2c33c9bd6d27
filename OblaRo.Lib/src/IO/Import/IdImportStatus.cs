/*
 * A flag set describing how a media ID is handled on import.
 */
using System;

namespace OblaRo.IO.Import
{
    [Flags]
    public enum IdImportStatus
    {
        /// <summary>
        /// 0 &lt;&lt; 0 is simply 0, the value with no flags set.
        /// </summary>
        Unspecified = 0 << 0,

        Flag_Import = 1 << 0,
        Flag_DoNotImport = 1 << 1,

        Flag_UserCancelled = 1 << 4,
        Flag_MatchesExisting = 1 << 5,
        Flag_CreateBackup = 1 << 6,

        Flag_UsingOriginalId = 1 << 7,
        Flag_UsingUpdatedId = 1 << 8,

        DoNotImport_UserCancelled = Flag_UserCancelled | Flag_DoNotImport,
        DoNotImport_MatchesExisting = Flag_MatchesExisting | Flag_DoNotImport,

        /// <summary>
        /// The composites add distinct bits, so + equals |; for example, Flag_Import +
        /// Flag_UsingOriginalId + Flag_CreateBackup is 1 + 128 + 64 = 193.
        /// </summary>
        Import_UsingOriginalId_WithoutBackup = Flag_Import + Flag_UsingOriginalId,
        Import_UsingOriginalId_WithBackup = Flag_Import + Flag_UsingOriginalId + Flag_CreateBackup,
        Import_UsingUpdatedId = Flag_Import + Flag_UsingUpdatedId
    }
}
