/*
 * XML form of the designation report settings, with every setting held in a value wrapper. The
 * model constructor snapshots all settings through the Dto factory. CopyTo applies only the
 * settings whose wrapper yields a value, so a file that lacks a setting leaves the destination's
 * current value in place. Each setting is independent, so the order of the assignments in CopyTo
 * does not matter.
 */
using System.Xml.Serialization;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.Dto
{
    /// <summary>
    /// The XML type name is DesignationReportSettings, independent of the class name.
    /// </summary>
    [XmlType("DesignationReportSettings")]
    public class DesignationReportSettingsDto : DataTransferObject<DesignationReportSettings>
    {
        public DesignationReportSettingsDto()
        {
        }

        /// <summary>
        /// Bool settings go through Create(bool) without returnNullIfFalse, so false is still
        /// written rather than dropped. Enum and float settings use the generic struct overload,
        /// which always wraps.
        /// </summary>
        public DesignationReportSettingsDto(DesignationReportSettings s)
        {
            ShowInViewer = Dto.Create(s.ShowInViewer);
            ShowInFilesystem = Dto.Create(s.ShowInFilesystem);
            PrintColorKey = Dto.Create(s.PrintColorKey);
            ReportType = Dto.Create(s.ReportType);
            IncludeCoverPage = Dto.Create(s.IncludeCoverPage);
            IncludeDateOnCover = Dto.Create(s.IncludeDateOnCover);
            IsSingleFileOutput = Dto.Create(s.IsSingleFileOutput);
            NumberPagesPerReport = Dto.Create(s.NumberPagesPerReport);
            ConfirmBeforeOverwrite = Dto.Create(s.ConfirmBeforeOverwrite);
            FilenameFormat = Dto.Create(s.FilenameFormat);
            FileType = Dto.Create(s.FileType);
            IncludeLinks = Dto.Create(s.IncludeLinks);
            ShowEditedLineLabels = Dto.Create(s.ShowEditedLineLabels);
            Style = Dto.Create(s.Style);
            MaxPerceivedTextLightness = Dto.Create(s.MaxPerceivedTextLightness);
            ShowOnlyPageLines = Dto.Create(s.ShowOnlyPageLines);
        }

        /// <summary>
        /// A null wrapper stands for a setting that is not present in the file.
        /// </summary>
        public ValueDto<bool> IncludeCoverPage { get; set; }
        public ValueDto<bool> IncludeDateOnCover { get; set; }
        public ValueDto<bool> ShowInViewer { get; set; }
        public ValueDto<bool> ShowInFilesystem { get; set; }
        public ValueDto<bool> PrintColorKey { get; set; }
        public ValueDto<DesignationReportType> ReportType { get; set; }
        public ValueDto<FilenameFormat> FilenameFormat { get; set; }
        public ValueDto<FileType> FileType { get; set; }
        public ValueDto<bool> IsSingleFileOutput { get; set; }
        public ValueDto<bool> NumberPagesPerReport { get; set; }
        public ValueDto<bool> ConfirmBeforeOverwrite { get; set; }
        public ValueDto<bool> IncludeLinks { get; set; }
        public ValueDto<bool> ShowEditedLineLabels { get; set; }
        public ValueDto<ReportStyle> Style { get; set; }
        public ValueDto<float> MaxPerceivedTextLightness { get; set; }
        public ValueDto<bool> ShowOnlyPageLines { get; set; }

        /// <summary>
        /// Settings missing from older files keep the destination's defaults instead of being
        /// reset.
        /// </summary>
        public override void CopyTo(DesignationReportSettings destination, bool deepCopy = false)
        {
            if(this.IncludeCoverPage.TryGetValue(out var incCoverPage))
            {
                destination.IncludeCoverPage = incCoverPage;
            }

            if(this.IncludeDateOnCover.TryGetValue(out var incDateOnCover))
            {
                destination.IncludeDateOnCover = incDateOnCover;
            }

            if(this.ShowInViewer.TryGetValue(out var showInViewer))
            {
                destination.ShowInViewer = showInViewer;
            }

            if(this.ShowInFilesystem.TryGetValue(out var showInFs))
            {
                destination.ShowInFilesystem = showInFs;
            }

            if(this.PrintColorKey.TryGetValue(out var printKey))
            {
                destination.PrintColorKey = printKey;
            }

            if(this.ReportType.TryGetValue(out var type))
            {
                destination.ReportType = type;
            }

            if(this.NumberPagesPerReport.TryGetValue(out var pageNumPer))
            {
                destination.NumberPagesPerReport = pageNumPer;
            }

            if(this.IsSingleFileOutput.TryGetValue(out var isSingleFileOutput))
            {
                destination.IsSingleFileOutput = isSingleFileOutput;
            }

            if(this.FilenameFormat.TryGetValue(out var filenameFormat))
            {
                destination.FilenameFormat = filenameFormat;
            }

            if(this.FileType.TryGetValue(out var fileType))
            {
                destination.FileType = fileType;
            }

            if(this.ConfirmBeforeOverwrite.TryGetValue(out var showOverwriteAlert))
            {
                destination.ConfirmBeforeOverwrite = showOverwriteAlert;
            }

            if(this.IncludeLinks.TryGetValue(out var includeLinks))
            {
                destination.IncludeLinks = includeLinks;
            }

            if(this.ShowEditedLineLabels.TryGetValue(out var showEditedLineLabels))
            {
                destination.ShowEditedLineLabels = showEditedLineLabels;
            }

            if(this.Style.TryGetValue(out var style))
            {
                destination.Style = style;
            }

            // A float is copied as stored, with no range check.
            if(this.MaxPerceivedTextLightness.TryGetValue(out var maxPerceivedTextLightness))
            {
                destination.MaxPerceivedTextLightness = maxPerceivedTextLightness;
            }

            if(this.ShowOnlyPageLines.TryGetValue(out var showOnlyPageLines))
            {
                destination.ShowOnlyPageLines = showOnlyPageLines;
            }
        }
    }
}
