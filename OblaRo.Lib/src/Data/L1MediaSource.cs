/*
 * Builds the record source for level one media and supplies its default filters and record
 * instances. The constructor reads fields using the field layout built for Deposition.
 * GetDefaultFilter chooses a media family from the exact type argument and returns two matching
 * results: an in-memory filter and a search filter through the out parameter. CreateRecordInstance
 * reads each row's media type and asks the data context for a matching record. It rejects any
 * record that is not a TL1Media.
 */
using System;

using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
///     A type-sensitive data source for media with the level one field set of a deposition.
/// </summary>
/// <typeparam name="TL1Media">
///     The type, which must be compatible with <see cref="IL1Media" />, of media that this source
///     encapsulates.
/// </typeparam>
public class L1MediaSource<TL1Media> : RecordSourceBase<TL1Media>, IMediaRecordSource<TL1Media>
    where TL1Media : class, IL1Media
{
    /// <summary>
    ///     1. Instantiates a new <see cref="L1MediaSource{TL1Media}" /> object with the specified
    ///     <paramref name="dataContext" />.
    /// </summary>
    /// <param name="dataContext">The data context for the new record source.</param>
    public L1MediaSource(IDataContext dataContext)
        : base(RecordSourceLocation.L1Media, dataContext.CreateFieldsInfo<Deposition>(), dataContext) { }


    /// <exclude />
    public override IRecordFilter GetDefaultFilter(bool includeDescendantFilters,
        out IReadOnlyArray<RecordSearchFilter> searchFilter)
    {
        // Types are compared for exact equality, so a subclass of a listed model type falls
        // through every branch to the empty result at the end.
        var recordType = typeof(TL1Media);
        if (recordType == typeof(Document) || recordType == typeof(Page) || recordType == typeof(Treatment))
        {
            // With descendants, the filter matches the whole family: Document, Page and Treatment.
            // Without descendants, it matches only the top-level Document type, even when TL1Media
            // is Page or Treatment.
            if (includeDescendantFilters)
            {
                var mediaTypes = new[] { MediaType.Document, MediaType.Page, MediaType.Treatment };
                searchFilter = RecordSearchFilter.ForMediaType(mediaTypes);
                return new MediaTypeInFilter(mediaTypes);
            }
            searchFilter = RecordSearchFilter.ForMediaType(MediaType.Document);
            return new MediaTypeInFilter(MediaType.Document);
        }
        // The audiovisual family follows the same rule: all three types with descendants,
        // Audiovisual alone without them.
        if (recordType == typeof(Audiovisual) || recordType == typeof(AudiovisualSegment) ||
            recordType == typeof(Clip))
        {
            if (includeDescendantFilters)
            {
                var mediaTypes = new[] { MediaType.Audiovisual, MediaType.AudiovisualSegment, MediaType.Clip };
                searchFilter = RecordSearchFilter.ForMediaType(mediaTypes);
                return new MediaTypeInFilter(mediaTypes);
            }
            searchFilter = RecordSearchFilter.ForMediaType(MediaType.Audiovisual);
            return new MediaTypeInFilter(MediaType.Audiovisual);
        }
        // This family has four members, and without descendants it narrows to Deposition alone.
        if (recordType == typeof(Deposition) || recordType == typeof(DepositionSegment) ||
            recordType == typeof(Designation) || recordType == typeof(Link))
        {
            if (includeDescendantFilters)
            {
                var mediaTypes = new[]
                    { MediaType.Deposition, MediaType.DepositionSegment, MediaType.Designation, MediaType.Link };
                searchFilter = RecordSearchFilter.ForMediaType(mediaTypes);
                return new MediaTypeInFilter(mediaTypes);
            }
            searchFilter = RecordSearchFilter.ForMediaType(MediaType.Deposition); //depositions
            return new MediaTypeInFilter(MediaType.Deposition);
        }
        // Script families also need the hidden test. The script type must match and also pass
        // L1IsHiddenFilter(false), joined by And.
        if (recordType == typeof(MediaScript) || recordType == typeof(MediaScene))
        {
            var scriptFilter = new RecordFilterList(RecordFilterCombineMethod.And,
                new MediaTypeInFilter(MediaType.MediaScript),
                new L1IsHiddenFilter(false));
            // Scenes are joined by Or without the hidden test. For example, a hidden MediaScript
            // fails the And branch, but any MediaScene still passes through the second branch.
            if (includeDescendantFilters)
            {
                // The search filter lists both media types, but the hidden test exists only in the
                // returned record filter.
                searchFilter = RecordSearchFilter.ForMediaType(MediaType.MediaScript, MediaType.MediaScene);
                return new RecordFilterList(RecordFilterCombineMethod.Or,
                    scriptFilter, new MediaTypeInFilter(MediaType.MediaScene));
            }
            searchFilter = RecordSearchFilter.ForMediaType(MediaType.MediaScript);
            return scriptFilter;
        }
        // This branch uses the same script-and-scene pattern as the media script branch, applied
        // to timeline types.
        if (recordType == typeof(TimelineScript) || recordType == typeof(TimelineScene))
        {
            var scriptFilter = new RecordFilterList(RecordFilterCombineMethod.And,
                new MediaTypeInFilter(MediaType.TimelineScript),
                new L1IsHiddenFilter(false));
            if (includeDescendantFilters)
            {
                searchFilter = RecordSearchFilter.ForMediaType(MediaType.TimelineScript, MediaType.TimelineScene);
                return new RecordFilterList(RecordFilterCombineMethod.Or,
                    scriptFilter, new MediaTypeInFilter(MediaType.TimelineScene));
            }
            searchFilter = RecordSearchFilter.ForMediaType(MediaType.TimelineScript);
            return scriptFilter;
        }
        // This branch uses the same pattern again, applied to designation types.
        if (recordType == typeof(DesignationScript) || recordType == typeof(DesignationScene))
        {
            var scriptFilter = new RecordFilterList(RecordFilterCombineMethod.And,
                new MediaTypeInFilter(MediaType.DesignationScript),
                new L1IsHiddenFilter(false));
            if (includeDescendantFilters)
            {
                searchFilter = RecordSearchFilter.ForMediaType(MediaType.DesignationScript, MediaType.DesignationScene);
                return new RecordFilterList(RecordFilterCombineMethod.Or,
                    scriptFilter, new MediaTypeInFilter(MediaType.DesignationScene));
            }
            searchFilter = RecordSearchFilter.ForMediaType(MediaType.DesignationScript);
            return scriptFilter;
        }
        // Any other TL1Media gets an empty search filter array and a null record filter, even
        // though the return type is non-nullable.
        searchFilter = ReadOnlyArray<RecordSearchFilter>.Empty;
        return null!;
    }

    /// <exclude />
    protected override TL1Media CreateRecordInstance(System.Data.IDataRecord data)
    {
        // The column index comes from FieldInfo, which the constructor built from the Deposition
        // field layout.
        var mediaType = (MediaType)data.GetInt32(FieldInfo.MediaTypeField.Index);
        // The `as` cast yields null when the created record is not a TL1Media. The null then
        // becomes an ArgumentException on the data parameter, reporting both the expected and the
        // found media types.
        return DataContext.CreateRecord(mediaType) as TL1Media 
               ?? throw new ArgumentException($"Expected media type {MediaRecord.GetMediaType(typeof(TL1Media))}; Found {mediaType}.", nameof(data));
    }
}
