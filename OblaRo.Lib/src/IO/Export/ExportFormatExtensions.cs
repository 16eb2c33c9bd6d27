using Humanizer;
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.IO.Export
{
    /// <summary>
    /// Extensions for <see cref="ExportFormat"/> values.
    /// </summary>
    public static class ExportFormatExtensions
    {
        public static bool IsDesignationScript(this ExportFormat e) => e.HasFlag(ExportFormat.DesignationScripts);

        public static bool IsMediaScript(this ExportFormat e) => e.HasFlag(ExportFormat.MediaScripts);

        public static bool IsExhibitList(this ExportFormat e) => e.HasFlag(ExportFormat.ExhibitList);

        public static bool IsNotebook(this ExportFormat e) => e.HasFlag(ExportFormat.Notebooks);

        public static bool IsPlainTextFormat(this ExportFormat e) => e.HasFlag(ExportFormat.Flag_AsText);

        public static bool IsTextMapFormat(this ExportFormat e) => e.HasFlag(ExportFormat.Flag_AsTextMap);

        public static bool IsXmlFormat(this ExportFormat e) => e.HasFlag(ExportFormat.Flag_AsXml);

        /// <summary>
        /// Keeps only the type bits, so a type with any format flag compares equal to the bare type.
        /// </summary>
        public static ExportFormat GetTypeFlag(this ExportFormat e) => e & ExportFormat.Mask_Type;

        /// <summary>
        /// Whether the record is of the kind the format's type exports (as the export context takes
        /// them); false for a format with no type.
        /// </summary>
        public static bool IsCompatible(this ExportFormat format, IRecord record) => format.GetTypeFlag() switch
        {
            ExportFormat.Audiovisuals | ExportFormat.Documents => record is IMediaRecordWithFile,
            ExportFormat.Audiovisuals => record is Audiovisual,
            ExportFormat.Documents => record is Document,
            ExportFormat.Treatments => record is Treatment,
            ExportFormat.Clips => record is IClipRecord,
            ExportFormat.Transcripts => record is Deposition,
            ExportFormat.DesignationScripts => record is DesignationScript,
            ExportFormat.MediaScripts => record is MediaScript,
            ExportFormat.TimelineScripts => record is TimelineScript,
            ExportFormat.DesignationScenes => record is ISceneRecord { Attachment: Designation },
            ExportFormat.Notebooks or ExportFormat.ExhibitList => record is Notebook,
            ExportFormat.Images => record is IMediaRecord,
            ExportFormat.Activity => record is CaseActivity,
            _ => false,
        };

        /// <summary>
        /// A progress title such as "Export 3 designation scripts", from the format's type and the
        /// number of records; false for a format with no type.
        /// </summary>
        public static bool TryGetCaption<TRecord>(this ExportFormat format, IReadOnlyArray<TRecord> records, out string caption)
        {
            string? name = format.GetTypeFlag() switch
            {
                ExportFormat.Audiovisuals | ExportFormat.Documents => "media file",
                ExportFormat.Audiovisuals => "audiovisual",
                ExportFormat.Documents => "document",
                ExportFormat.Treatments => "treatment",
                ExportFormat.Clips => "clip",
                ExportFormat.Transcripts => "transcript",
                ExportFormat.DesignationScripts => "designation script",
                ExportFormat.MediaScripts => "media script",
                ExportFormat.TimelineScripts => "timeline script",
                ExportFormat.DesignationScenes => "designation",
                ExportFormat.Notebooks => "notebook",
                ExportFormat.ExhibitList => "exhibit list",
                ExportFormat.Images => "image",
                ExportFormat.Activity => "activity report",
                _ => null,
            };

            caption = name is null ? string.Empty : "Export " + name.ToQuantity(records?.Count ?? 0);
            return name is not null;
        }
    }
}
