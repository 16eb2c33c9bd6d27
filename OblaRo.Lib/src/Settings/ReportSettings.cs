/*
 * Groups five report-type settings objects, each created once with the instance and exposed
 * through read-only properties. SetDefaults and CopyTo hand each call on to these five children.
 */
namespace OblaRo.Settings
{

    public class ReportSettings : Settings<ReportSettings>
    {
        public override void SetDefaults()
        {
            TranscriptReportSettings.SetDefaults();
            DesignationReportSettings.SetDefaults();
            ObjectionReportSettings.SetDefaults();
            LegacyTranscriptReportSettings.SetDefaults();
            LegacyDesignationReportSettings.SetDefaults();
        }

        /// <summary>
        /// The child properties cannot be reassigned, so copying writes into the destination's
        /// existing child objects instead of replacing them, and passes deepCopy down to each
        /// child.
        /// </summary>
        public override void CopyTo(ReportSettings destination, bool deepCopy = false)
        {
            TranscriptReportSettings.CopyTo(destination.TranscriptReportSettings, deepCopy);
            DesignationReportSettings.CopyTo(destination.DesignationReportSettings, deepCopy);
            ObjectionReportSettings.CopyTo(destination.ObjectionReportSettings, deepCopy);
            LegacyTranscriptReportSettings.CopyTo(destination.LegacyTranscriptReportSettings, deepCopy);
            LegacyDesignationReportSettings.CopyTo(destination.LegacyDesignationReportSettings, deepCopy);
        }

        public TranscriptReportSettings TranscriptReportSettings { get; } = new TranscriptReportSettings();
        public DesignationReportSettings DesignationReportSettings { get; } = new DesignationReportSettings();
        public ObjectionReportSettings ObjectionReportSettings { get; } = new ObjectionReportSettings();
        public LegacyTranscriptReportSettings LegacyTranscriptReportSettings { get; } = new LegacyTranscriptReportSettings();
        public LegacyDesignationReportSettings LegacyDesignationReportSettings { get; } = new LegacyDesignationReportSettings();
    }
}
