using System;

namespace OblaRo.IO.Import
{
    /// <summary>
    /// A value is one Type bit from Mask_Type combined with one format bit from Mask_AsFormat.
    /// </summary>
    [Flags]
    public enum ImportFormat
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

        /// <summary>
        /// Mask covering all of the format flag bits.
        /// </summary>
        Mask_AsFormat = (1 << 14) - 1,

        /// <summary>
        /// Lines are terminated with CRLFs.
        /// <para>This format has no XML or other header info.</para>
        /// </summary>
        AsText = 1 << 0,

        /// <summary>
        /// Lines are terminated with CRLFs.
        /// <para>This format is used by the Sient court reporting system, as well as Lit Link, to synchronize media (video and audio) with text.</para>
        /// </summary>
        AsTextMap = 1 << 1,

        /// <summary>
        /// Lines are terminated with CRLFs.
        /// <para>The XML uses refined and encapsulated namespaces in tags.</para>
        /// </summary>
        AsXml = 1 << 2,

        /// <summary>
        /// Lines are terminated with CRLFs.
        /// <para>The Edit Decision List (EDL) format as created for OblaRo.</para>
        /// <para>This format has no tabs, spaces or CRLFs between fields.</para>
        /// </summary>
        AsPackage = 1 << 3,

        /// <summary>
        /// Lines are terminated with CRLFs.
        /// <para>The sanction/16rd formatted transcript lines.</para>
        /// <para>This format is used by the Sient court reporting system, as well as Lit Link, to synchronize media (video and audio) with text.</para>
        /// </summary>
        AsSanction = 1 << 4,

        /// <summary>
        /// Bits 10 through 13 lie inside Mask_AsFormat but are not used by any flag.
        /// </summary>
        AsCms = 1 << 5,

        /// <summary>
        /// The whole Word document including embedded objects, images, text boxes, tables, etc., saved in the Word file format (.doc).
        /// </summary>
        AsWord = 1 << 6,

        /// <summary>
        /// The SubRip (.srt) caption file format, which OblaRo has repurposed for transcripts as well.
        /// </summary>
        AsSubRip = 1 << 7,

        /// <summary>
        /// HTML and Markdown documents.
        /// </summary>
        AsHtml = 1 << 8,
        AsMarkdown = 1 << 9,

        #endregion

        #region Format Type Masks

        /// <summary>
        /// The Type fields (Bates, TranscriptsAs..., AudiovisualsAsX, etc.).
        /// </summary>
        Mask_Type = (1 << 26) - (1 << 14),

        #endregion

        #region Format Types

        /// <summary>
        /// The paths to be imported contain media file names where the only path needed is the file's name.
        /// <para>The OblaRo application will search for the files based on case preferences where the files should be located.</para>
        /// <para>The lines are terminated with Windows line termination characters ('\r\n').</para>
        /// </summary>
        MediaNames = 1 << 14,

        /// <summary>
        /// The paths to be imported are media names, which include Bates numbers.
        /// <para>The lines are terminated with Windows line termination characters ('\r\n').</para>
        /// </summary>
        MediaBatesNumbers = 1 << 15,

        /// <summary>
        /// A designation script.
        /// <para>This indicates that the input file will be a "send" or "media" script generated from Eclipse or MS Word.</para>
        /// </summary>
        DesignationScripts = 1 << 16,

        /// <summary>
        /// A designation script.
        /// <para>This indicates that the input file will be a "send" or "media" script generated from Eclipse or MS Word.</para>
        /// </summary>
        MediaScripts = 1 << 17,

        /// <summary>
        /// Indicates that the file being imported contains notebook information.
        /// </summary>
        Notebooks = 1 << 18,

        /// <summary>
        /// Indicates that the file being imported contains treatment information.
        /// </summary>
        Treatments = 1 << 19,

        /// <summary>
        /// This indicates that the file being imported contains default transcript text mapping.
        /// <para>
        /// A default transcript mapping file typically uses the same structure as a "send" or "media" script,
        /// where each line of text is prepended with time code information. The default transcript mapping attempts to extract
        /// the text information without the time code for any lines having time code information.
        /// However, the default transcript mapping provides an incremental byte offset mapping to time code information for each call to ITranscriptMapper.Next,
        /// with the first byte offset mapping to the first line having time code, the second byte offset being at the second line with time code, and so on.
        /// If there is no time code information for a line, the byte offset for the time code for that line is identical to the previous line.
        /// </para>
        /// </summary>
        Transcripts = 1 << 20,

        /// <summary>
        /// Timeline scripts can be imported as text or as XML.
        /// </summary>
        TimelineScripts = 1 << 21,

        #endregion

        #region Convenience / Composites

        /// <summary>
        /// Composites use + to join bits; this equals | only because the two operands share no bit.
        /// </summary>
        MediaNamesAsText = MediaNames + AsText,
        MediaBatesNumbersAsText = MediaBatesNumbers + AsText,
        DesignationScriptsAsText = DesignationScripts + AsText,
        DesignationScriptsTextMap = DesignationScripts + AsTextMap,
        DesignationScriptsAsXml = DesignationScripts + AsXml,
        MediaScriptsAsText = MediaScripts + AsText,
        MediaScriptsAsXml = MediaScripts + AsXml,
        TimelineScriptsAsText = TimelineScripts + AsText,
        TimelineScriptsAsXml = TimelineScripts + AsXml,
        NotebooksAsText = Notebooks + AsText,
        NotebooksAsXml = Notebooks + AsXml,
        NotebooksAsPackage = Notebooks + AsPackage,
        NotebookHtml = Notebooks + AsHtml,
        NotebookMarkdown = Notebooks + AsMarkdown,
        TreatmentsAsXml = Treatments + AsXml,
        TreatmentsAsPackage = Treatments + AsPackage,
        TranscriptsAsSanction = Transcripts + AsSanction,
        TranscriptsAsCms = Transcripts + AsCms,
        TranscriptsAsText = Transcripts + AsText,
        TranscriptsAsXml = Transcripts + AsXml,
        TranscriptsAsWord = Transcripts + AsWord,
        TranscriptsAsSubRip = Transcripts + AsSubRip,

        /// <summary>
        /// AsPackage combined with every type bit, so a package matches whichever type it holds.
        /// </summary>
        AnyAsPackage = AsPackage + Mask_Type,

        #endregion
    }
}
