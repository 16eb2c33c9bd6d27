/*
 * Groups the designation, transcript and objection report settings into one XML-serializable
 * object. The constructor wraps each group in its own DTO. CopyTo hands each non-null group the
 * destination's matching object, along with the caller's deepCopy flag.
 */
using System.Xml.Serialization;
using OblaRo.Settings;

namespace OblaRo.Dto;

[XmlType("ReportSettings")]
public class ReportSettingsDto : DataTransferObject<ReportSettings>
{
    #region [ Constructors ]

    public ReportSettingsDto() { }

    public ReportSettingsDto(ReportSettings s)
    {
        DesignationReportSettings = new DesignationReportSettingsDto(s.DesignationReportSettings);
        TranscriptReportSettings  = new TranscriptReportSettingsDto (s.TranscriptReportSettings);
        ObjectionReportSettings   = new ObjectionReportSettingsDto  (s.ObjectionReportSettings);
    }

    #endregion
    #region [ Overrides ]

    /// <summary>
    /// A group missing from the stored XML is null here and is skipped, so that destination group
    /// keeps its current values.
    /// </summary>
    public override void CopyTo(ReportSettings destination, bool deepCopy = false)
    {
        DesignationReportSettings?.CopyTo(destination.DesignationReportSettings, deepCopy);
        TranscriptReportSettings? .CopyTo(destination.TranscriptReportSettings, deepCopy);
        ObjectionReportSettings?  .CopyTo(destination.ObjectionReportSettings, deepCopy);
    }

    #endregion

    public DesignationReportSettingsDto DesignationReportSettings { get; set; }
    public TranscriptReportSettingsDto  TranscriptReportSettings  { get; set; }
    public ObjectionReportSettingsDto   ObjectionReportSettings   { get; set; }
}
