/*
 * Carries transcript report settings through XML, wrapping each setting in a ValueDto so that an
 * absent element can be told apart from a default value. The constructor takes a snapshot of every
 * setting on a TranscriptReportSettings object. CopyTo later applies the wrapped values onto an
 * existing settings object. It writes only settings whose wrapper holds a value, so a file that
 * lacks a setting leaves that setting at the destination's current value instead of resetting it.
 */
namespace OblaRo.Dto;

/// <summary>
/// The XML type name drops the Dto suffix, so the element type is named after the settings class
/// rather than this wrapper.
/// </summary>
[System.Xml.Serialization.XmlType("TranscriptReportSettings")]
public class TranscriptReportSettingsDto : DataTransferObject<Settings.TranscriptReportSettings>
{
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor. It leaves every wrapper null,
        /// which CopyTo treats as absent.
        /// </summary>
        public TranscriptReportSettingsDto() : base()
    {
    }

    public TranscriptReportSettingsDto(Settings.TranscriptReportSettings s)
    {
        // Each setting gets its own wrapper, so the DTO holds a full snapshot. A setting left out
        // here would be absent from the XML and would never be applied back by CopyTo.
        ShowInViewer = Dto.Create(s.ShowInViewer);
        ShowInFilesystem = Dto.Create(s.ShowInFilesystem);
        PrintColorKey = Dto.Create(s.PrintColorKey);
        ReportType = Dto.Create(s.ReportType);
        IsFirstPageFull = Dto.Create(s.IsFirstPageFull);
        MinHighlightLightness = Dto.Create(s.MinHighlightLightness);
        HighlightTranscriptText = Dto.Create(s.HighlightTranscriptText);
        IncludeCoverPage = Dto.Create(s.IncludeCoverPage);
        IncludeDateOnCover = Dto.Create(s.IncludeDateOnCover);
        IsSingleFileOutput = Dto.Create(s.IsSingleFileOutput);
        NumberPagesPerReport = Dto.Create(s.NumberPagesPerReport);
        ConfirmBeforeOverwrite = Dto.Create(s.ConfirmBeforeOverwrite);
        FilenameFormat = Dto.Create(s.FilenameFormat);
        FileType = Dto.Create(s.FileType);
        Style = Dto.Create(s.Style);
        DesignationOverlapPriority = Dto.Create(s.DesignationOverlapPriority);
        MaxPerceivedTextLightness = Dto.Create(s.MaxPerceivedTextLightness);
    }

    /// <summary>
    /// TryGetValue returns false for a null or empty wrapper, so each assignment is skipped for
    /// settings missing from the source. For example, if MinHighlightLightness was not in the file,
    /// destination.MinHighlightLightness keeps its prior value.
    /// </summary>
    public override void CopyTo(Settings.TranscriptReportSettings destination, bool deepCopy = false)
    {
        if (IncludeCoverPage.TryGetValue(out bool includeCoverPage))
            destination.IncludeCoverPage = includeCoverPage;

        if (IncludeDateOnCover.TryGetValue(out bool includeDateOnCover))
            destination.IncludeDateOnCover = includeDateOnCover;

        if (ShowInViewer.TryGetValue(out bool showInViewer))
            destination.ShowInViewer = showInViewer;

        if (ShowInFilesystem.TryGetValue(out bool showInFilesystem))
            destination.ShowInFilesystem = showInFilesystem;

        if (PrintColorKey.TryGetValue(out bool printColorKey))
            destination.PrintColorKey = printColorKey;

        // var takes the wrapper's struct type, so ReportType, DesignationOverlapPriority,
        // FilenameFormat, FileType and Style are assigned directly without any conversion.
        if (ReportType.TryGetValue(out var reportType))
            destination.ReportType = reportType;

        if (IsFirstPageFull.TryGetValue(out bool isFirstPageFull))
            destination.IsFirstPageFull = isFirstPageFull;

        // The lightness values are floats copied unchanged; no range check happens here.
        if (MinHighlightLightness.TryGetValue(out float minHighlightLightness))
            destination.MinHighlightLightness = minHighlightLightness;

        if (HighlightTranscriptText.TryGetValue(out bool highlightTranscriptText))
            destination.HighlightTranscriptText = highlightTranscriptText;

        if (DesignationOverlapPriority.TryGetValue(out var designationOverlapPriority))
            destination.DesignationOverlapPriority = designationOverlapPriority;

        if (NumberPagesPerReport.TryGetValue(out bool numberPagesPerReport))
            destination.NumberPagesPerReport = numberPagesPerReport;

        if (IsSingleFileOutput.TryGetValue(out bool isSingleFileOutput))
            destination.IsSingleFileOutput = isSingleFileOutput;

        if (FilenameFormat.TryGetValue(out var filenameFormat))
            destination.FilenameFormat = filenameFormat;

        if (FileType.TryGetValue(out var fileType))
            destination.FileType = fileType;

        if (ConfirmBeforeOverwrite.TryGetValue(out bool confirmBeforeOverwrite))
            destination.ConfirmBeforeOverwrite = confirmBeforeOverwrite;

        if (Style.TryGetValue(out var style))
            destination.Style = style;

        // MaxPerceivedTextLightness and MinHighlightLightness are applied independently, so either
        // can be present in the file without the other.
        if (MaxPerceivedTextLightness.TryGetValue(out float maxPerceivedTextLightness))
            destination.MaxPerceivedTextLightness = maxPerceivedTextLightness;
    }

    public ValueDto<bool> ConfirmBeforeOverwrite
    {
        get;
        set;
    }

    public ValueDto<IO.FilenameFormat> FilenameFormat
    {
        get;
        set;
    }

    public ValueDto<IO.FileType> FileType
    {
        get;
        set;
    }

    public ValueDto<bool> IncludeCoverPage
    {
        get;
        set;
    }

    public ValueDto<bool> IncludeDateOnCover
    {
        get;
        set;
    }

    public ValueDto<bool> ShowInViewer
    {
        get;
        set;
    }

    public ValueDto<bool> ShowInFilesystem
    {
        get;
        set;
    }

    public ValueDto<bool> PrintColorKey
    {
        get;
        set;
    }

    public ValueDto<Settings.TranscriptReportType> ReportType
    {
        get;
        set;
    }

    public ValueDto<Settings.TranscriptReportDesignationOverlapPriority> DesignationOverlapPriority
    {
        get;
        set;
    }

    public ValueDto<bool> IsFirstPageFull
    {
        get;
        set;
    }

    public ValueDto<float> MinHighlightLightness
    {
        get;
        set;
    }

    public ValueDto<bool> HighlightTranscriptText
    {
        get;
        set;
    }

    public ValueDto<bool> IsSingleFileOutput
    {
        get;
        set;
    }

    public ValueDto<bool> NumberPagesPerReport
    {
        get;
        set;
    }

    public ValueDto<Settings.ReportStyle> Style
    {
        get;
        set;
    }

    public ValueDto<float> MaxPerceivedTextLightness
    {
        get;
        set;
    }
}
