/*
 * Declares HelpTopic values numbered from 0 in declaration order, so default(HelpTopic) is None.
 * Reordering or inserting members changes their numbers.
 */
namespace OblaRo;

public enum HelpTopic
{
    None,

    ContactWeb,
    DatabaseTools,
    DesignationReports,
    DesignationWizard,

    ExportClips,
    ExportDesignationScripts,
    ExportExhibitList,
    ExportMediaScripts,
    ExportNotebooks,
    ExportTimelineScripts,
    ExportTranscripts,
    ImageExport,

    Licensing,

    MediaRegistration,

    ObjectionReport,
    OnlineHelpCenter,
    OptimizePdfs,
    OptimizeVideo,

    Preferences,
    PrintingDocuments,
    PrintingNotebooks,

    ProSyncAbout,
    ProSync,

    RemoveDesignationOverlaps,

    TranscriptSyncher,

    VideoExport,
    VersionHistory
}
