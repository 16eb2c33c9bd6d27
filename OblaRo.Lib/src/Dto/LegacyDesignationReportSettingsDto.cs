/*
 * Serializes legacy designation report settings by wrapping each setting in a NullableDto. CopyTo
 * writes a setting onto the destination only when its wrapper yields a value. Settings without a
 * value keep whatever the destination already holds, so the DTO acts as a partial overlay rather
 * than a full replacement.
 */
using System.Xml.Serialization;
using OblaRo.IO;
using OblaRo.Settings;

namespace OblaRo.Dto {
    /// <summary>
    /// XmlType makes the serialized type name that of LegacyDesignationReportSettings instead of
    /// this DTO's class name, so the XML reads as the settings type.
    /// </summary>
    [XmlType(nameof(LegacyDesignationReportSettings))]
    public class LegacyDesignationReportSettingsDto : DataTransferObject<LegacyDesignationReportSettings> {
        public LegacyDesignationReportSettingsDto() { }

        /// <summary>
        /// Every setting on s is wrapped, whatever its value, so a DTO built here yields a value
        /// for each setting that NullableDto.Create records.
        /// </summary>
        public LegacyDesignationReportSettingsDto(LegacyDesignationReportSettings s) {
            ShowInViewer = NullableDto.Create(s.ShowInViewer);
            ShowInFilesystem = NullableDto.Create(s.ShowInFilesystem);
            PrintColorKey = NullableDto.Create(s.PrintColorKey);
            ReportType = NullableDto.Create(s.ReportType);
            IncludeCoverPage = NullableDto.Create(s.IncludeCoverPage);
            FilenameFormat = NullableDto.Create(s.FilenameFormat);
            FileType = NullableDto.Create(s.FileType);
            ConfirmBeforeOverwrite = NullableDto.Create(s.ConfirmBeforeOverwrite);
        }

        /// <summary>
        /// deepCopy is ignored. Each setting is plain data, so nothing is shared between the DTO
        /// and the destination.
        /// </summary>
        public override void CopyTo(LegacyDesignationReportSettings destination, bool deepCopy = false) {
            if(IncludeCoverPage.TryGetValue(out bool includeCoverPage)) destination.IncludeCoverPage = includeCoverPage;
            if(ShowInViewer.TryGetValue(out bool showInViewer)) destination.ShowInViewer = showInViewer;
            if(ShowInFilesystem.TryGetValue(out bool showInFilesystem)) destination.ShowInFilesystem = showInFilesystem;
            if(PrintColorKey.TryGetValue(out bool printColorKey)) destination.PrintColorKey = printColorKey;
            if(ReportType.TryGetValue(out DesignationReportType type)) destination.ReportType = type;
            if(FilenameFormat.TryGetValue(out FilenameFormat filenameFormat)) destination.FilenameFormat = filenameFormat;
            if(FileType.TryGetValue(out FileType fileType)) destination.FileType = fileType;
            if(ConfirmBeforeOverwrite.TryGetValue(out bool confirmBeforeOverwrite)) destination.ConfirmBeforeOverwrite = confirmBeforeOverwrite;
        }

        /// <summary>
        /// XmlSerializer names each element after its public property, so renaming any of these
        /// properties changes the XML element names and breaks reading of existing files.
        /// </summary>
        public NullableDto<bool> IncludeCoverPage { get; set; }
        public NullableDto<bool> ShowInViewer { get; set; }
        public NullableDto<bool> ConfirmBeforeOverwrite { get; set; }
        public NullableDto<bool> ShowInFilesystem { get; set; }
        public NullableDto<bool> PrintColorKey { get; set; }
        /// <summary>
        /// Neither set nor copied: the legacy settings hold no folder; a legacy report is written to
        /// its report context's folder (the case's reports folder).
        /// </summary>
        public string OutputFolderPath { get; set; }
        /// <summary>
        /// The enum settings travel through the same NullableDto wrapper as the flags, so a value
        /// that can't be read back simply leaves the destination's setting as it was.
        /// </summary>
        public NullableDto<DesignationReportType> ReportType { get; set; }
        public NullableDto<FilenameFormat> FilenameFormat { get; set; }
        public NullableDto<FileType> FileType { get; set; }
    }
}
