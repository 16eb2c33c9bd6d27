using System.Xml.Serialization;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Settings;

namespace OblaRo.Dto {
    /// <summary>
    /// XmlType gives the serialized type the name of LegacyTranscriptReportSettings rather than the
    /// DTO's class name.
    /// </summary>
    [XmlType(nameof(LegacyTranscriptReportSettings))]
    public class LegacyTranscriptReportSettingsDto : DataTransferObject<LegacyTranscriptReportSettings> {
        public LegacyTranscriptReportSettingsDto() { }

        /// <summary>
        /// Scalar and enum settings are wrapped in NullableDto, while the two text styles get
        /// StyleDto objects of their own. OutputFolderPath is the one property left unset.
        /// </summary>
        public LegacyTranscriptReportSettingsDto(LegacyTranscriptReportSettings s) {
            ShowInViewer = NullableDto.Create(s.ShowInViewer);
            ShowInFilesystem = NullableDto.Create(s.ShowInFilesystem);
            PrintColorKey = NullableDto.Create(s.PrintColorKey);
            ReportType = NullableDto.Create(s.ReportType);
            IsFirstPageFull = NullableDto.Create(s.IsFirstPageFull);
            IsWordWrapEnabled = NullableDto.Create(s.IsWordWrapEnabled);
            MinHighlightLightness = NullableDto.Create(s.MinHighlightLightness);
            HighlightTranscriptText = NullableDto.Create(s.HighlightTranscriptText);
            // A null style stays a null property instead of becoming an empty StyleDto, so it
            // serializes as absent.
            NormalTextStyle = s.NormalTextStyle != null ? new StyleDto(s.NormalTextStyle) : null;
            CondensedTextStyle = s.CondensedTextStyle != null ? new StyleDto(s.CondensedTextStyle) : null;
            IncludeCoverPage = NullableDto.Create(s.IncludeCoverPage);
            ConfirmBeforeOverwrite = NullableDto.Create(s.ConfirmBeforeOverwrite);
            FilenameFormat = NullableDto.Create(s.FilenameFormat);
            FileType = NullableDto.Create(s.FileType);
        }

        /// <summary>
        /// Each setting is written only when its wrapper yields a value, so settings with no value
        /// keep the destination's current ones. deepCopy is ignored because the scalars are plain
        /// data, and the styles are always copied member-wise.
        /// </summary>
        public override void CopyTo(LegacyTranscriptReportSettings destination, bool deepCopy = false) {
            if(IncludeCoverPage.TryGetValue(out bool includeCoverPage)) destination.IncludeCoverPage = includeCoverPage;
            if(ShowInViewer.TryGetValue(out bool showInViewer)) destination.ShowInViewer = showInViewer;
            if(ShowInFilesystem.TryGetValue(out bool showInFilesystem)) destination.ShowInFilesystem = showInFilesystem;
            if(PrintColorKey.TryGetValue(out bool printColorKey)) destination.PrintColorKey = printColorKey;
            if(ReportType.TryGetValue(out TranscriptReportType type)) destination.ReportType = type;
            if(IsFirstPageFull.TryGetValue(out bool isFirstPageFull)) destination.IsFirstPageFull = isFirstPageFull;
            if(IsWordWrapEnabled.TryGetValue(out bool isWordWrapEnabled)) destination.IsWordWrapEnabled = isWordWrapEnabled;
            // MinHighlightLightness is applied exactly as serialized, with no range check at this
            // point.
            if(MinHighlightLightness.TryGetValue(out float minHighlightLightness)) destination.MinHighlightLightness = minHighlightLightness;
            if(HighlightTranscriptText.TryGetValue(out bool highlightTranscriptText)) destination.HighlightTranscriptText = highlightTranscriptText;
            // The style built by TryCreate is copied only if it is a Drawing.TextStyle. It is
            // copied into the destination's existing NormalTextStyle object, which is updated in
            // place and never replaced, so other holders of that object see the change.
            if(NormalTextStyle.TryCreate(out var normalTextStyle) && normalTextStyle is Drawing.TextStyle) normalTextStyle.CopyTo(destination.NormalTextStyle);
            // CondensedTextStyle follows the same in-place copy as the normal style.
            if(CondensedTextStyle.TryCreate(out var condensedTextStyle) && condensedTextStyle is Drawing.TextStyle) condensedTextStyle.CopyTo(destination.CondensedTextStyle);
            if(FilenameFormat.TryGetValue(out FilenameFormat filenameFormat)) destination.FilenameFormat = filenameFormat;
            if(FileType.TryGetValue(out FileType fileType)) destination.FileType = fileType;
            if(ConfirmBeforeOverwrite.TryGetValue(out bool confirmBeforeOverwrite)) destination.ConfirmBeforeOverwrite = confirmBeforeOverwrite;
        }

        /// <summary>
        /// XmlSerializer names each element after its property, so renaming any of these properties
        /// changes the stored XML.
        /// </summary>
        public NullableDto<FilenameFormat> FilenameFormat { get; set; }
        public NullableDto<FileType> FileType { get; set; }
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
        public NullableDto<TranscriptReportType> ReportType { get; set; }
        public NullableDto<bool> IsFirstPageFull { get; set; }
        public NullableDto<bool> IsWordWrapEnabled { get; set; }
        /// <summary>
        /// The styles serialize as nested StyleDto elements rather than NullableDto wrappers,
        /// because each carries several style values.
        /// </summary>
        public StyleDto NormalTextStyle { get; set; }
        public StyleDto CondensedTextStyle { get; set; }
        public NullableDto<float> MinHighlightLightness { get; set; }
        public NullableDto<bool> HighlightTranscriptText { get; set; }
    }
}
