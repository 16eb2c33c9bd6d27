/*
 * Extends the source provider with one named property per record kind, so callers reach a typed
 * source directly instead of resolving it by type. Most media kinds are typed as
 * IMediaRecordSource. Limits, highlighters, users, transcripts and change or activity records use
 * the plain IRecordSource. The L-level properties form a typed hierarchy of media sources.
 */
using System.Collections.Generic;
using OblaRo.Data;
using OblaRo.Models;
using Notebook = OblaRo.Models.Notebook;

namespace OblaRo.Services;

public interface IRecordSources : IRecordSourceProvider
{
    IMediaRecordSource<Document> Documents { get; }
    IMediaRecordSource<Deposition> Depositions { get; }
    IMediaRecordSource<DepositionSegment> DepositionSegments { get; }
    IMediaRecordSource<DesignationScript> DesignationScripts { get; }
    IMediaRecordSource<DesignationScene> DesignationScenes { get; }
    IMediaRecordSource<Designation> Designations { get; }
    IMediaRecordSource<Treatment> Treatments { get; }
    IRecordSource<Limit> Limits { get; }
    IRecordSource<Highlighter> Highlighters { get; }
    IMediaRecordSource<Link> Links { get; }
    /// <summary>
    /// Notebooks take a second type argument equal to the first. This is the same two-argument form
    /// the L2 to L4 sources use to name a parent level.
    /// </summary>
    IRecordSource<Notebook, Notebook> Notebooks { get; }
    IMediaRecordSource<Page> Pages { get; }
    IMediaRecordSource<MediaScript> MediaScripts { get; }
    IMediaRecordSource<MediaScene> MediaScenes { get; }
    IMediaRecordSource<TimelineScript> TimelineScripts { get; }
    IMediaRecordSource<TimelineScene> TimelineScenes { get; }
    IRecordSource<CaseProperties> CaseProperties { get; }
    IRecordSource<CaseVersion> CaseVersion { get; }
    IRecordSource<Transcript> Transcripts { get; }
    IRecordSource<User> Users { get; }
    IRecordSource<CaseActivity> Activity { get; }
    IRecordSource<RecordSourceChange> Changes { get; }
    IMediaRecordSource<AudiovisualSegment> AudiovisualSegments { get; }
    IMediaRecordSource<Audiovisual> Audiovisuals { get; }
    IMediaRecordSource<Clip> Clips { get; }
    
    // Types
    IMediaRecordSource<IL1Media> L1Media { get; }
    /// <summary>
    /// Each level's second type argument is the level above it, so L2 through L4 form a chain that
    /// ends at L1Media.
    /// </summary>
    IMediaRecordSource<IL2Media, IL1Media> L2Media { get; }
    IMediaRecordSource<IL3Media, IL2Media> L3Media { get; }
    IMediaRecordSource<IL4Media, IL3Media> L4Media { get; }
    
    /// <summary>
    /// Gathers sources into one list for callers that must visit sources without knowing their
    /// record types.
    /// </summary>
    IReadOnlyList<IRecordSource> All { get; }
}
