/*
 * Builds one shared set of typed record stores over a single data context and answers which store
 * serves a record type, a record instance, a storage location or a media type, and which store
 * holds a parent's children. Media stores are chained: each store above the first level is
 * constructed with its parent-level store, both for the generic L1 to L4 interface stores and for
 * concrete families such as deposition, document and script/scene. Lookups by CLR type fall
 * through to lookups by media type. Child lookups pair the child store with an AND filter on the
 * parent key. A separate static helper turns user text into anchored regular-expression patterns.
 */
using System.Text.RegularExpressions;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.Data;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IRecordSources))]
public class RecordSources : OblaRo.Services.ServiceBase, IRecordSources, IRecordSourceProvider
{
    /// <summary>
    /// Every store is created eagerly over the same data context. Parent-level stores must be
    /// assigned before the stores that take them, because the get-only properties are still null
    /// until assigned; reordering a chain would hand a child store a null parent.
    /// </summary>
    public RecordSources(IDataContext dataContext, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
        this.DataContext = dataContext;

        // Setup sources

        CaseProperties = new RecordSource<CaseProperties>(RecordSourceLocation.CaseProperties, DataContext) { TrackChanges = false };
        // CaseVersion shares the CaseProperties location with CaseProperties, so
        // GetSource(RecordSourceLocation) returns the CaseProperties store for that location and
        // never this one.
        CaseVersion = new RecordSource<CaseVersion>(RecordSourceLocation.CaseProperties, DataContext) { TrackChanges = false };
        // TrackChanges is switched off for this store, as for case properties, case version, users
        // and activity; the other stores keep their default setting.
        Changes = new RecordSource<RecordSourceChange>(RecordSourceLocation.Changes, DataContext) { TrackChanges = false };

        L1Media = new L1MediaSource<IL1Media>(DataContext);
        L2Media = new L2MediaSource<IL2Media, IL1Media>(L1Media, DataContext);
        L3Media = new L3MediaSource<IL3Media, IL2Media>(L2Media, DataContext);
        L4Media = new L4MediaSource<IL4Media, IL3Media>(L3Media, DataContext);

        Notebooks = new NotebookRecordSource(DataContext);
        Limits = new RecordSource<Limit>(RecordSourceLocation.Limits, DataContext);
        Transcripts = new RecordSource<Transcript>(RecordSourceLocation.Transcripts, DataContext);
        Highlighters = new RecordSource<Highlighter>(RecordSourceLocation.Highlighters, DataContext);
        Users = new RecordSource<User>(RecordSourceLocation.Users, DataContext) { TrackChanges = false };

        Audiovisuals = new L1MediaSource<Audiovisual>(DataContext);
        AudiovisualSegments = new L2MediaSource<AudiovisualSegment, Audiovisual>(this.Audiovisuals, DataContext);
        Clips = new L3MediaSource<Clip, AudiovisualSegment>(this.AudiovisualSegments, DataContext);

        DesignationScripts = new L1MediaSource<DesignationScript>(DataContext);
        DesignationScenes = new L2MediaSource<DesignationScene, DesignationScript>(DesignationScripts, DataContext);

        Depositions = new L1MediaSource<Deposition>(DataContext);
        DepositionSegments = new L2MediaSource<DepositionSegment, Deposition>(Depositions, DataContext);
        Designations = new L3MediaSource<Designation, DepositionSegment>(DepositionSegments, DataContext);

        Documents = new L1MediaSource<Document>(DataContext);
        // Links is an L4 store whose parent is Designations, so the deposition family has four
        // levels: Deposition, DepositionSegment, Designation, Link.
        Links = new L4MediaSource<Link, Designation>(Designations, DataContext);
        Pages = new L2MediaSource<Page, Document>(Documents, DataContext);

        MediaScripts = new L1MediaSource<MediaScript>(DataContext);
        MediaScenes = new L2MediaSource<MediaScene, MediaScript>(MediaScripts, DataContext);
        TimelineScripts = new L1MediaSource<TimelineScript>(DataContext);
        TimelineScenes = new L2MediaSource<TimelineScene, TimelineScript>(TimelineScripts, DataContext);
        // Treatments take Pages as their parent, giving Document, Page, Treatment as a three-level
        // chain.
        Treatments = new L3MediaSource<Treatment, Page>(Pages, DataContext);

        Activity = new RecordSource<CaseActivity>(RecordSourceLocation.Activity, DataContext) { TrackChanges = false };

        // All holds the 29 stores built above, in this order rather than construction order; a
        // store added to the constructor has to be listed here as well, or anything iterating All
        // will not see it.
        All = new IRecordSource[]
        {
            Activity,
            CaseProperties,
            CaseVersion,
            Changes,
            L1Media,
            L2Media,
            L3Media,
            L4Media,
            Notebooks,
            Limits,
            Transcripts,
            Highlighters,
            Users,
            Audiovisuals,
            AudiovisualSegments,
            Clips,
            DesignationScripts,
            DesignationScenes,
            Depositions,
            DepositionSegments,
            Designations,
            Documents,
            Links,
            Pages,
            MediaScripts,
            MediaScenes,
            TimelineScripts,
            TimelineScenes,
            Treatments
        }.AsReadOnlyArray();
    }

    #region Properties

    protected IDataContext DataContext { get; }

    #endregion

    #region Implementation

    /// <summary>
    /// Delegates to GetSource(Type) and narrows with an as-cast, so a resolved store that is not
    /// IRecordSource&lt;TRecord&gt; becomes null before Guard.IsNotNull checks it.
    /// </summary>
    public IRecordSource<TRecord> GetSource<TRecord>()
        where TRecord : class, IRecord
    {
        var source = this.GetSource(typeof(TRecord)) as IRecordSource<TRecord>;
        Guard.IsNotNull(source);
        return source;
    }

    /// <summary>
    /// Null gives null. Media types are handled first: interfaces map to the generic level stores,
    /// and concrete classes go through their media type. Other types are matched with
    /// IsAssignableFrom, so a subclass of a listed type gets its base's store. An unmatched type
    /// reaches Guard.ThrowUnexpected.
    /// </summary>
    public IRecordSource GetSource(Type type)
    {
        if (type == null) return null;

        if (typeof(IMediaRecord).IsAssignableFrom(type))
        {
            if (type.IsInterface)
            {
                // Levels are tested from L1 upward, so an interface assignable to more than one
                // level resolves to the lowest one.
                if (typeof(IL1Media).IsAssignableFrom(type)) return L1Media;
                if (typeof(IL2Media).IsAssignableFrom(type)) return L2Media;
                if (typeof(IL3Media).IsAssignableFrom(type)) return L3Media;
                if (typeof(IL4Media).IsAssignableFrom(type)) return L4Media;
                Guard.ThrowUnexpected("GetSource");
            }

            // A concrete media class is mapped by its media type, for example Page to
            // MediaType.Page and then to the Pages store; a class whose media type is None reaches
            // the guard.
            var mediaType = MediaRecord.GetMediaType(type);
            if (mediaType != MediaType.None) return GetSource(mediaType);
            Guard.ThrowUnexpected("GetSource");
            return null;
        }

        if (typeof(Notebook).IsAssignableFrom(type)) return Notebooks;
        if (typeof(Limit).IsAssignableFrom(type)) return Limits;
        if (typeof(CaseProperties).IsAssignableFrom(type)) return CaseProperties;
        if (typeof(CaseVersion).IsAssignableFrom(type)) return CaseVersion;
        if (typeof(RecordSourceChange).IsAssignableFrom(type)) return Changes;
        if (typeof(Highlighter).IsAssignableFrom(type)) return Highlighters;
        if (typeof(Transcript).IsAssignableFrom(type)) return Transcripts;
        if (typeof(User).IsAssignableFrom(type)) return Users;
        if (typeof(CaseActivity).IsAssignableFrom(type)) return Activity;
        Guard.ThrowUnexpected("GetSource");
        return null;
    }

    /// <summary>
    /// Typed wrapper over the non-generic overload; the explicit cast throws InvalidCastException
    /// if the returned store does not have the expected child and parent types.
    /// </summary>
    public IRecordSource<TChild, TSelf> GetChildSource<TSelf, TChild>(CaseRecord<TSelf, TChild> parent, out IRecordFilter childFilter)
        where TSelf : CaseRecord<TSelf, TChild>, new()
        where TChild : class, ICaseRecord, IChildRecord, new() => (IRecordSource<TChild, TSelf>)GetChildSource((IParentRecord)parent, out childFilter);

    /// <summary>
    /// The returned filter is an AND list holding a ParentKeyFilter on the parent's primary key.
    /// For an IParentMediaRecord parent it also holds a MediaTypeInFilter on the child media type.
    /// Other parents get only the key filter.
    /// </summary>
    public IChildSource GetChildSource(IParentRecord parent, out IRecordFilter childFilter)
    {
        var childSource = GetChildSource(parent);
        var filters = new RecordFilterList(RecordFilterCombineMethod.And) { new ParentKeyFilter(childSource, parent.PrimaryKey) };
        if (parent is IParentMediaRecord medParent) filters.Add(new MediaTypeInFilter(medParent.MediaType.GetChildMediaType()));
        childFilter = filters;
        return childSource;
    }

    #endregion

    #region IRecordSources Implementation

    /// <summary>
    /// Only the generic media levels and the non-media stores have a location here; any other
    /// value, including one for a concrete media family, throws ArgumentOutOfRangeException.
    /// </summary>
    public IRecordSource GetSource(RecordSourceLocation location) =>
        location switch
        {
            RecordSourceLocation.L1Media => this.L1Media,
            RecordSourceLocation.L2Media => this.L2Media,
            RecordSourceLocation.L3Media => this.L3Media,
            RecordSourceLocation.L4Media => this.L4Media,
            RecordSourceLocation.Limits => this.Limits,
            RecordSourceLocation.Notebooks => this.Notebooks,
            RecordSourceLocation.Transcripts => this.Transcripts,
            RecordSourceLocation.Highlighters => this.Highlighters,
            RecordSourceLocation.CaseProperties => this.CaseProperties,
            RecordSourceLocation.Users => this.Users,
            RecordSourceLocation.Changes => this.Changes,
            RecordSourceLocation.Activity => this.Activity,
            _ => throw new ArgumentOutOfRangeException(nameof(location)),
        };

    /// <summary>
    /// Covers concrete media types only, so MediaType.Link resolves to Links, while None or any
    /// unlisted value throws ArgumentOutOfRangeException.
    /// </summary>
    public IRecordSource GetSource(MediaType type) =>
        type switch
        {
            MediaType.Document => this.Documents,
            MediaType.Audiovisual => this.Audiovisuals,
            MediaType.MediaScript => this.MediaScripts,
            MediaType.Page => this.Pages,
            MediaType.AudiovisualSegment => this.AudiovisualSegments,
            MediaType.MediaScene => this.MediaScenes,
            MediaType.Treatment => this.Treatments,
            MediaType.Clip => this.Clips,
            MediaType.Deposition => this.Depositions,
            MediaType.Designation => this.Designations,
            MediaType.Link => this.Links,
            MediaType.DesignationScript => this.DesignationScripts,
            MediaType.DepositionSegment => this.DepositionSegments,
            MediaType.DesignationScene => this.DesignationScenes,
            MediaType.TimelineScene => this.TimelineScenes,
            MediaType.TimelineScript => this.TimelineScripts,
            _ => throw new ArgumentOutOfRangeException(nameof(type)),
        };

    /// <summary>
    /// Media records resolve by the MediaType value they carry rather than by their CLR type.
    /// Notebooks short-circuit to the notebook store. Anything else, including null, goes through
    /// GetSource(Type), which returns null for null.
    /// </summary>
    public IRecordSource GetSource(IRecord record)
    {
        IRecordSource source = record switch
        {
            IMediaRecord media => GetSource(media.MediaType),
            Notebook => Notebooks,
            _ => GetSource(record?.GetType()),
        };
        return source;
    }

    /// <summary>
    /// Generic level stores step down one level (L1 to L2, L2 to L3, L3 to L4). An L4 interface
    /// store, and any non-media store other than notebooks, yield null. A concrete store goes
    /// through its child media type, and the as-cast gives null if that store is not an
    /// IChildSource. The notebook check is exact type equality, so a subclass store does not match.
    /// </summary>
    public IChildSource GetChildSource(IRecordSource source)
    {
        if (typeof(IMediaRecord).IsAssignableFrom(source.RecordType))
        {
            if (source.RecordType.IsInterface)
            {
                if (typeof(IL1Media).IsAssignableFrom(source.RecordType)) return L2Media;
                if (typeof(IL2Media).IsAssignableFrom(source.RecordType)) return L3Media;
                if (typeof(IL3Media).IsAssignableFrom(source.RecordType)) return L4Media;
            }
            else
            {
                var childType = MediaRecord.GetMediaType(source.RecordType).GetChildMediaType();
                return GetSource(childType) as IChildSource;
            }
        }
        if(typeof(Notebook) == source.RecordType)
        {
            return (IChildSource)source;
        }
        return null;
    }

    /// <summary>
    /// Media parents get the store for their child media type, and the cast throws if that store is
    /// not an IChildSource. Notebooks are their own child store. Any other parent throws
    /// ArgumentException.
    /// </summary>
    public IChildSource GetChildSource(IParentRecord parent)
    {
        var childSource = parent switch
        {
            IParentMediaRecord mediaRecord => (IChildSource)this.GetSource(mediaRecord.MediaType.GetChildMediaType()),
            Notebook => this.Notebooks,
            _ => throw new ArgumentException(nameof(parent)),
        };
        return childSource;
    }

    /// <summary>
    /// Mirrors GetChildSource. A media child gets the store for its parent media type, cast to
    /// IMediaRecordSource; notebooks again use the notebook store.
    /// </summary>
    public IRecordSource GetParentSource(IChildRecord child)
    {
        IRecordSource childSource = child switch
        {
            IChildMediaRecord mediaRecord => (IMediaRecordSource)this.GetSource(mediaRecord.MediaType.GetParentMediaType()),
            Notebook => this.Notebooks,
            _ => throw new ArgumentException(nameof(child)),
        };
        return childSource;
    }

    #endregion

    #region IRecordSources Properties

    public IReadOnlyList<IRecordSource> All { get; }

    public IMediaRecordSource<Audiovisual> Audiovisuals { get; }

    public IMediaRecordSource<AudiovisualSegment> AudiovisualSegments { get; }

    public IRecordSource<CaseProperties> CaseProperties { get; }

    public IRecordSource<CaseVersion> CaseVersion { get; } 

    public IRecordSource<RecordSourceChange> Changes { get; }

    public IMediaRecordSource<Clip> Clips { get; }

    public IMediaRecordSource<DesignationScript> DesignationScripts { get; }

    public IMediaRecordSource<DesignationScene> DesignationScenes { get; }

    public IMediaRecordSource<Deposition> Depositions { get; }

    public IMediaRecordSource<DepositionSegment> DepositionSegments { get; }

    public IMediaRecordSource<Designation> Designations { get; }

    public IMediaRecordSource<Document> Documents { get; }

    public IRecordSource<Highlighter> Highlighters { get; }

    public IRecordSource<Limit> Limits { get; }

    public IMediaRecordSource<Link> Links { get; }

    /// <summary>
    /// Notebook is both the record and the parent type, so notebooks nest within notebooks and one
    /// store serves as both parent and child source.
    /// </summary>
    public IRecordSource<Notebook, Notebook> Notebooks { get; }

    public IMediaRecordSource<Page> Pages { get; }

    public IMediaRecordSource<MediaScript> MediaScripts { get; }

    public IMediaRecordSource<MediaScene> MediaScenes { get; }

    public IMediaRecordSource<TimelineScript> TimelineScripts { get; }
    
    public IMediaRecordSource<TimelineScene> TimelineScenes { get; }

    public IRecordSource<Transcript> Transcripts { get; }

    public IMediaRecordSource<Treatment> Treatments { get; }

    public IRecordSource<User> Users { get; }

    public IRecordSource<CaseActivity> Activity { get; }

    /// <summary>
    /// The generic level stores are typed by interface, and L2 to L4 carry the level above as their
    /// second type argument, matching the chaining in the constructor.
    /// </summary>
    public IMediaRecordSource<IL1Media> L1Media { get; }

    public IMediaRecordSource<IL2Media, IL1Media> L2Media { get; }

    public IMediaRecordSource<IL3Media, IL2Media> L3Media { get; }

    public IMediaRecordSource<IL4Media, IL3Media> L4Media { get; }

    #endregion
}

public static class RegexFilterHelper
{
    /// <summary>
    /// Escapes the input and rewrites each run of digits as "0*" followed by the run without its
    /// leading zeros, then wraps the result in a case-insensitive, fully anchored group. Example:
    /// "A007-12" becomes "A", then "0*7-" when the dash flushes "007", then "0*12" at the end,
    /// giving "^((?i)A0*7-0*12)$", which also matches "a7-0012".
    /// </summary>
    public static string IgnoreLeadingZeroes(string value)
    {
        string regex = "";
        string buffer = "";
        value = Regex.Escape(value);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (Char.IsDigit(c))
            {
                buffer += c;
            }
            else if (buffer.Length > 0)
            {
                // A run made only of zeros is kept as it is, so "00" becomes "0*00" and the
                // pattern still needs at least that many zeros.
                if (!buffer.All(c => c == '0'))
                    buffer = buffer.TrimStart('0');
                regex += "0*" + buffer + c;
                buffer = "";
            }
            else
            {
                regex += c;
            }
        }
        // A digit run at the end of the input has no following character to flush it, so it is
        // emitted here the same way, without a trailing character.
        if (buffer.Length > 0)
        {
            if (!buffer.All(c => c == '0'))
                buffer = buffer.TrimStart('0');
            regex += "0*" + buffer;
        }
        return "^((?i)" + regex + ")$";
    }

    /// <summary>
    /// Escapes the text and surrounds it with ".*" inside anchors, so "a.b" matches only a literal
    /// dot; unlike IgnoreLeadingZeroes, this pattern is case-sensitive.
    /// </summary>
    public static string Contains(string value) => "^.*" + Regex.Escape(value) + ".*$";
}
