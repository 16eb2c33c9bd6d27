/*
 * Extension methods on IDataContext that build checked field metadata for a record type, turn a
 * file-bearing record into absolute folder or file paths under the current case, and create media
 * records from a MediaType value. The two path methods share one pattern. They hold the case
 * context only for the duration of the lookup, ask the record for its case folder, and return null
 * whenever the case, the folder or the relative path is unavailable, so callers never get a
 * partial path.
 */
using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.Services;


public static class DataContextExtensions
{
    public static DataFieldsInfo CreateFieldsInfo<TRecord>(this IDataContext dataContext, bool isParentForeignKeyRequired = false) where TRecord : class, IRecord
    {
        // A new record is created only to read its data field definitions; it is not saved or
        // returned.
        var info = dataContext.CreateRecord<TRecord>().DataFields.ToInfo();

        Guard.IsNotNull(info.PrimaryKeyField);

        // The parent foreign key is checked only on request, because some record types have no
        // parent.
        if (isParentForeignKeyRequired)
            Guard.IsNotNull(info.ParentForeignKeyField);

        return info;
    }


    public static string? GetAbsoluteFolderPath(this IDataContext dataContext, IRecordWithFile? record)
    {
        // If the case cannot be held, for example because none is open, the method returns null
        // before the record is examined.
        if (!dataContext.Case.TryHold(out var caseContext))
            return null;

        // Disposing the held context at the end of the block releases the hold taken by TryHold on
        // every return path.
        using (caseContext)
        {
            // A null record and a record without a case folder both map to (CaseFolder)0, so the
            // single check below covers both.
            var caseFolder = record?.GetCaseFolder() ?? (CaseFolder)0;

            if (caseFolder == 0)
                return null;

            var folderPath = caseContext.CasePaths.GetAbsoluteFolderPath(caseFolder);
            // Record cannot be null here, because a null record already returned at the case
            // folder check.
            var fileName = record.GetRelativeFolderPath();

            if (fileName is null || folderPath is null)
                return null;

            // Combines, for example, a case folder root "C:\Case\Media" with "Clip7" into
            // "C:\Case\Media\Clip7".
            return Path.Combine(folderPath, fileName);
        }
    }


    public static string? GetAbsoluteFilePath(this IDataContext dataContext, IRecordWithFile? record)
    {
        if (!dataContext.Case.TryHold(out var caseContext))
            return null;

        using (caseContext)
        {
            var caseFolder = record?.GetCaseFolder() ?? (CaseFolder)0;

            if (caseFolder == 0)
                return null;

            var folderPath = caseContext.CasePaths.GetAbsoluteFolderPath(caseFolder);
            var fileName = record?.GetRelativeFilePath();

            if (fileName is null || folderPath is null)
                return null;

            return Path.Combine(folderPath, fileName);
        }
    }


    /// <summary>
    /// Each listed MediaType gets a new record of the matching class bound to this context; any
    /// other value throws ArgumentException naming the type.
    /// </summary>
    public static IMediaRecord CreateRecord(this IDataContext dataContext, MediaType mediaType) =>
        mediaType switch
        {
            MediaType.Document => new Document(dataContext),
            MediaType.Page => new Page(dataContext),
            MediaType.Treatment => new Treatment(dataContext),
            MediaType.Audiovisual => new Audiovisual(dataContext),
            MediaType.MediaScript => new MediaScript(dataContext),
            MediaType.AudiovisualSegment => new AudiovisualSegment(dataContext),
            MediaType.MediaScene => new MediaScene(dataContext),
            MediaType.Clip => new Clip(dataContext),
            MediaType.Deposition => new Deposition(dataContext),
            MediaType.Designation => new Designation(dataContext),
            MediaType.Link => new Link(dataContext),
            MediaType.DesignationScript => new DesignationScript(dataContext),
            MediaType.DepositionSegment => new DepositionSegment(dataContext),
            MediaType.DesignationScene => new DesignationScene(dataContext),
            MediaType.TimelineScene => new TimelineScene(dataContext),
            MediaType.TimelineScript => new TimelineScript(dataContext),
            _ => throw new ArgumentException("Cannot create media type: " + mediaType)
        };
}
