/*
 * Maps records and media types to case folders, and case folders to default relative paths.
 * GetCaseFolder classifies a record, routing media records through ToCaseFolder, and
 * GetDefaultRelativeFolderPath turns the folder into its path constant.
 */
using OblaRo.Models;

namespace OblaRo;

public static class CaseFolderExtensions
{
    /// <summary>
    /// IMediaRecord is tested first, so a record that is also a Transcript goes by its media type;
    /// non-native notebooks and other records give Unknown.
    /// </summary>
    public static CaseFolder GetCaseFolder(this IRecordWithFile file)
    {
        return file switch
        {
            IMediaRecord media => ToCaseFolder(media.MediaType),
            Transcript _ => CaseFolder.Transcripts,
            Notebook n when n.IsNative => CaseFolder.Native,
            _ => CaseFolder.Unknown
        };
    }

    public static CaseFolder ToCaseFolder(this MediaType mediaType)
    {
        switch (mediaType)
        {
            case MediaType.Document:
            case MediaType.Page:
                return CaseFolder.Documents;
            case MediaType.Audiovisual:
            case MediaType.AudiovisualSegment:
                return CaseFolder.Audiovisuals;
            case MediaType.Deposition:
            case MediaType.DepositionSegment:
                return CaseFolder.SynchedVideos;
            case MediaType.Treatment:
            case MediaType.Clip:
            case MediaType.Designation:
                return CaseFolder.Treatments;
            default:
                return CaseFolder.Unknown;
        }
    }

    /// <summary>
    /// Unknown and any unlisted value throw ArgumentOutOfRangeException, so Unknown from
    /// GetCaseFolder cannot be passed straight in.
    /// </summary>
    public static string GetDefaultRelativeFolderPath(this CaseFolder folder)
    {
        return folder switch
        {
            CaseFolder.Audiovisuals => Constants.DefaultAudiovisualsFolder,
            CaseFolder.Exports => Constants.DefaultExportsFolder,
            CaseFolder.Documents => Constants.DefaultDocumentsFolder,
            CaseFolder.Native => Constants.DefaultNativeFolder,
            CaseFolder.Reports => Constants.DefaultReportsFolder,
            CaseFolder.SynchedVideos => Constants.DefaultSynchedVideosFolder,
            CaseFolder.Transcripts => Constants.DefaultTranscriptsFolder,
            CaseFolder.Treatments => Constants.DefaultTreatmentsFolder,
            _ => throw new ArgumentOutOfRangeException(nameof(folder)),
        };
    }
}
