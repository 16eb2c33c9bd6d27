using System;

namespace OblaRo.IO.Export
{
    /// <summary>
    /// A value is one Type bit from Mask_Type combined with one format Flag_ bit from
    /// Mask_AsFormat.
    /// </summary>
    [Flags]
    public enum ExportFormat
    {
        /// <summary>
        /// Zero means no type and no format.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Another name of <see cref="Unknown"/>.
        /// </summary>
        None = Unknown,

        #region Format Flags

        /// <summary> Mask covering all of the format flag bits. </summary>
        Mask_AsFormat = (1 << 12) - 1,

        /// <summary> Lines are terminated with CRLFs this format has no XML or other header info. </summary>
        Flag_AsText = 1 << 0,

        /// <summary>
        /// Lines are terminated with CRLFs.
        /// This format is used by the Sient court reporting system, as well as Lit Link, to synchronize media (video and audio) with text.
        /// </summary>
        Flag_AsTextMap = 1 << 1,

        /// <summary> Lines are terminated with CRLFs this format uses simple (unrefined) namespaces in the tags. </summary>
        Flag_AsXml = 1 << 2,

        /// <summary>
        /// Lines are terminated with CRLFs.
        /// The Edit Decision List (EDL) format as created for OblaRo.
        /// This format has no tabs, spaces or CRLFs between fields.
        /// </summary>
        Flag_AsEdl = 1 << 3,

        /// <summary>
        /// Bit 8 is not used by any flag.
        /// </summary>
        Flag_AsVideo = 1 << 4,
        Flag_AsClosedCaptions = 1 << 5,
        Flag_AsPng = 1 << 6,
        Flag_AsCsv = 1 << 7,
        Flag_AsSanction = 1 << 9,

        /// <summary>
        /// Export the physical file itself, e.g. the video, transcript or document file.
        /// </summary>
        Flag_AsRawFile = 1 << 10,

        /// <summary>
        /// Exports the record and all files that it depends on loaded into one ZIP file.
        /// </summary>
        Flag_AsPackage = 1 << 11,

        #endregion

        #region Format Type Masks

        /// <summary>
        /// The Type fields (TranscriptsAs..., AudiovisualsAsX, etc.).
        /// </summary>
        Mask_Type = (1 << 27) - (1 << 12),

        #endregion

        #region Format Types

        /// <summary>
        /// Indicates that an audio or video file should be exported with or without embedded meta-data.
        /// </summary>
        Audiovisuals = 1 << 12,

        /// <summary>
        /// The source document should be exported with or without embedded meta-data.
        /// </summary>
        Documents = 1 << 13,

        /// <summary>
        /// Exports a Treatment.
        /// </summary>
        Treatments = 1 << 14,

        /// <summary>
        /// Designates the Clip record type.
        /// </summary>
        Clips = 1 << 15,

        /// <summary>
        /// The sanction/16rd formatted transcript lines.
        /// This format is used by the Sient court reporting system, as well as Lit Link, to synchronize media (video and audio) with text.
        /// </summary>
        Transcripts = 1 << 16,

        /// <summary>
        /// Type bits stay below 1 &lt;&lt; 27, matching Mask_Type, which covers bits 12 through 26.
        /// </summary>
        DesignationScripts = 1 << 17,
        MediaScripts = 1 << 18,
        TimelineScripts = 1 << 19,
        DesignationScenes = 1 << 20,

        /// <summary>
        /// EDL formatted designation records for import/export for media scripts.
        /// </summary>
        Notebooks = 1 << 21,

        /// <summary>
        /// Similar to sanction, but only information necessary for viewing transcripts in external apps.
        /// This format uses a plain CSV file to export the list of exhibits.
        /// Exhibit information will be exported as Exhibit metadata (id's, names, etc.)
        /// </summary>
        ExhibitList = 1 << 22,

        /// <summary>
        /// Image to save.
        /// </summary>
        Images = 1 << 23,

        /// <summary>
        /// Activity report, containing workspace usage statistics, such as number of active people, media, files, designations, recent actions, etc.
        /// </summary>
        Activity = 1 << 24,

        #endregion

        #region Convenience / Composites

        /// <summary>
        /// Composites use + to join bits; this equals | only because the two operands share no bit.
        /// </summary>
        ExhibitListAsText = ExhibitList + Flag_AsText,

        ImagesAsPng = Images + Flag_AsPng,

        ActivityAsCsv = Activity + Flag_AsCsv,

        /// <summary>
        /// Two type bits together with a format bit: media and documents are exported as their raw
        /// files.
        /// </summary>
        AudiovisualsAndDocumentsAsRawFile = Audiovisuals + Documents + Flag_AsRawFile,
        DesignationScriptsAsText = DesignationScripts + Flag_AsText,
        DesignationScriptsAsTextMap = DesignationScripts + Flag_AsTextMap,
        DesignationScriptsAsXml = DesignationScripts + Flag_AsXml,
        DesignationScriptsAsEdl = DesignationScripts + Flag_AsEdl,
        DesignationScriptsAsVideo = DesignationScripts + Flag_AsVideo,
        DesignationScriptsAsClosedCaptions = DesignationScripts + Flag_AsClosedCaptions,

        DesignationScenesAsVideo = DesignationScenes + Flag_AsVideo,
        DesignationScenesAsClosedCaptions = DesignationScenes + Flag_AsClosedCaptions,

        MediaScriptsAsText = MediaScripts + Flag_AsText,
        MediaScriptsAsTextMap = MediaScripts + Flag_AsTextMap,
        MediaScriptsAsXml = MediaScripts + Flag_AsXml,
        MediaScriptsAsEdl = MediaScripts + Flag_AsEdl,
        MediaScriptsAsVideo = MediaScripts + Flag_AsVideo,
        MediaScriptsAsClosedCaptions = MediaScripts + Flag_AsClosedCaptions,

        TimelineScriptsAsXml = TimelineScripts + Flag_AsXml,
        TimelineScriptsAsVideo = TimelineScripts + Flag_AsVideo,
        ClipsAsVideo = Clips + Flag_AsVideo,

        NotebooksAsText = Notebooks + Flag_AsText,
        NotebooksAsXml = Notebooks + Flag_AsXml,
        NotebooksAsPackage = Notebooks + Flag_AsPackage,

        TreatmentsAsPackage = Treatments + Flag_AsPackage,

        TranscriptsAsText = Transcripts + Flag_AsText,
        TranscriptsAsSanction = Transcripts + Flag_AsSanction,

        #endregion
    }
}
