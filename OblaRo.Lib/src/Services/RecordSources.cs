/*
 * Creates one record source per stored record kind over a shared data context, and finds the
 * source that handles a given CLR type, record, media type, storage location, parent or child. The
 * constructor builds the level sources L1 to L4 and the typed media sources, each chained to the
 * source one level up, then collects every source into a read-only list. Type lookups go from
 * media interfaces to level sources, then from concrete media classes through their MediaType,
 * then to plain record classes. Child and parent lookups move one step through the media type
 * hierarchy, and notebooks serve as their own parent and child source.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.Services
{
    /// <summary>
    /// Registered as a single instance, so every caller that resolves IRecordSources shares the
    /// sources built in the constructor.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IRecordSources))]
    public class RecordSources : ServiceBase, IRecordSources, IRecordSourceProvider
    {
        #region Constructor

        public RecordSources(IDataContext dataContext, Lazy<IOblaRoContext> oblaRoContext)
            : base(oblaRoContext)
        {
            // Set before any source is created, because every source below receives this same
            // context.
            DataContext = dataContext;

            // CaseProperties and CaseVersion both read RecordSourceLocation.CaseProperties, so
            // they share one location; GetSource(RecordSourceLocation) returns only the
            // CaseProperties source for it.
            CaseProperties = new RecordSource<CaseProperties>(RecordSourceLocation.CaseProperties, DataContext)
            {
                TrackChanges = false
            };

            CaseVersion = new RecordSource<CaseVersion>(RecordSourceLocation.CaseProperties, DataContext)
            {
                TrackChanges = false
            };

            // TrackChanges is switched off here and for case properties, case version and users;
            // the other sources keep RecordSource's default.
            Changes = new RecordSource<RecordSourceChange>(RecordSourceLocation.Changes, DataContext)
            {
                TrackChanges = false
            };

            // Each level source takes the level above it as its parent, so these must be built in
            // order from L1 to L4.
            L1Media = new L1MediaSource<IL1Media>(DataContext);
            L2Media = new L2MediaSource<IL2Media, IL1Media>(L1Media, DataContext);
            L3Media = new L3MediaSource<IL3Media, IL2Media>(L2Media, DataContext);
            L4Media = new L4MediaSource<IL4Media, IL3Media>(L3Media, DataContext);

            Notebooks = new NotebookRecordSource(DataContext);
            Limits = new RecordSource<Limit>(RecordSourceLocation.Limits, DataContext);
            Transcripts = new RecordSource<Transcript>(RecordSourceLocation.Transcripts, DataContext);
            Highlighters = new RecordSource<Highlighter>(RecordSourceLocation.Highlighters, DataContext);

            Users = new RecordSource<User>(RecordSourceLocation.Users, DataContext)
            {
                TrackChanges = false
            };

            // The typed media sources chain the same way, and a parent must exist before its
            // child. For example, Clips needs AudiovisualSegments, which needs Audiovisuals.
            Audiovisuals = new L1MediaSource<Audiovisual>(DataContext);
            AudiovisualSegments = new L2MediaSource<AudiovisualSegment, Audiovisual>(Audiovisuals, DataContext);
            Clips = new L3MediaSource<Clip, AudiovisualSegment>(AudiovisualSegments, DataContext);
            DesignationScripts = new L1MediaSource<DesignationScript>(DataContext);
            DesignationScenes = new L2MediaSource<DesignationScene, DesignationScript>(DesignationScripts, DataContext);
            Depositions = new L1MediaSource<Deposition>(DataContext);
            DepositionSegments = new L2MediaSource<DepositionSegment, Deposition>(Depositions, DataContext);
            Designations = new L3MediaSource<Designation, DepositionSegment>(DepositionSegments, DataContext);
            Documents = new L1MediaSource<Document>(DataContext);
            // Links sits under Designations, and Treatments sits under Pages, so those parents are
            // built first.
            Links = new L4MediaSource<Link, Designation>(Designations, DataContext);
            Pages = new L2MediaSource<Page, Document>(Documents, DataContext);
            MediaScripts = new L1MediaSource<MediaScript>(DataContext);
            MediaScenes = new L2MediaSource<MediaScene, MediaScript>(MediaScripts, DataContext);
            TimelineScripts = new L1MediaSource<TimelineScript>(DataContext);
            TimelineScenes = new L2MediaSource<TimelineScene, TimelineScript>(TimelineScripts, DataContext);
            Treatments = new L3MediaSource<Treatment, Page>(Pages, DataContext);

            // Lists all 28 sources once each. A source added as a property must also be added here
            // to appear in All.
            All = new IRecordSource[] {
                    CaseProperties, CaseVersion, Changes,
                    L1Media, L2Media, L3Media, L4Media,
                    Notebooks, Limits, Transcripts, Highlighters, Users,
                    Audiovisuals, AudiovisualSegments, Clips,
                    DesignationScripts, DesignationScenes,
                    Depositions, DepositionSegments, Designations,
                    Documents, Links, Pages,
                    MediaScripts, MediaScenes,
                    TimelineScripts, TimelineScenes,
                    Treatments,
                }.AsReadOnlyArray();
        }

        #endregion

        #region Interface: IRecordSources

        /// <summary>
        /// Resolves through GetSource(Type) and casts the result. If the source's record type
        /// argument differs from TRecord, the cast yields null and Guard.IsNotNull rejects it.
        /// </summary>
        public IRecordSource<TRecord> GetSource<TRecord>()
            where TRecord : class, IRecord
        {
            var source = GetSource(typeof(TRecord)) as IRecordSource<TRecord>;
            Guard.IsNotNull(source);
            return source;
        }

        public IRecordSource GetSource(Type? type)
        {
            // A null type gives null rather than an exception; GetSource(IRecord) depends on this
            // when it is passed a null record.
            if (type == null)
                return null!;

            // Media interfaces map to the first matching level, checked from L1 to L4. An
            // interface that extends both IL1Media and IL2Media therefore maps to L1Media. A media
            // interface that matches no level throws.
            if (typeof(IMediaRecord).IsAssignableFrom(type))
            {
                if (type.IsInterface)
                {
                    if (typeof(IL1Media).IsAssignableFrom(type))
                        return L1Media;

                    if (typeof(IL2Media).IsAssignableFrom(type))
                        return L2Media;

                    if (typeof(IL3Media).IsAssignableFrom(type))
                        return L3Media;

                    if (typeof(IL4Media).IsAssignableFrom(type))
                        return L4Media;

                    Guard.ThrowUnexpected();
                }

                // A concrete media class is turned into its MediaType and then into the typed
                // source. MediaType.None means the class has no mapping, and that throws.
                var mediaType = MediaRecord.GetMediaType(type);
                if (mediaType != MediaType.None)
                    return GetSource(mediaType);

                Guard.ThrowUnexpected();
                return null;
            }

            // These checks use IsAssignableFrom, so subclasses of each listed class resolve to the
            // same source; any type not listed throws.
            if (typeof(Notebook).IsAssignableFrom(type))
                return Notebooks;

            if (typeof(Limit).IsAssignableFrom(type))
                return Limits;

            if (typeof(CaseProperties).IsAssignableFrom(type))
                return CaseProperties;

            if (typeof(CaseVersion).IsAssignableFrom(type))
                return CaseVersion;

            if (typeof(RecordSourceChange).IsAssignableFrom(type))
                return Changes;

            if (typeof(Highlighter).IsAssignableFrom(type))
                return Highlighters;

            if (typeof(Transcript).IsAssignableFrom(type))
                return Transcripts;

            if (typeof(User).IsAssignableFrom(type))
                return Users;

            Guard.ThrowUnexpected();
            return null;
        }

        /// <summary>
        /// Typed wrapper over the non-generic overload; the cast throws InvalidCastException if the
        /// resolved source lacks this generic shape.
        /// </summary>
        public IRecordSource<TChild, TSelf> GetChildSource<TSelf, TChild>(CaseRecord<TSelf, TChild> parent, out IRecordFilter childFilter)
            where TSelf : CaseRecord<TSelf, TChild>, new()
            where TChild : class, ICaseRecord, IChildRecord, new()
        {
            return (IRecordSource<TChild, TSelf>)GetChildSource((IParentRecord)parent, out childFilter);
        }

        /// <summary>
        /// Child rows must match the parent's primary key. For a media parent, they must also have
        /// the parent's child media type. Both conditions are combined with And and returned
        /// through childFilter.
        /// </summary>
        public IChildSource GetChildSource(IParentRecord parent, out IRecordFilter childFilter)
        {
            var source = GetChildSource(parent);
            var filters = new RecordFilterList(RecordFilterCombineMethod.And)
            {
                new ParentKeyFilter(source, parent.PrimaryKey),
            };

            if (parent is IParentMediaRecord mediaParent)
                filters.Add(new MediaTypeInFilter(mediaParent.MediaType.GetChildMediaType()));

            childFilter = filters;
            return source;
        }

        /// <summary>
        /// Only the listed locations resolve, and every other value throws. CaseVersion cannot be
        /// reached by location because it shares CaseProperties' location.
        /// </summary>
        public IRecordSource GetSource(RecordSourceLocation location)
        {
            return location switch
            {
                RecordSourceLocation.L1Media => L1Media,
                RecordSourceLocation.L2Media => L2Media,
                RecordSourceLocation.L3Media => L3Media,
                RecordSourceLocation.L4Media => L4Media,
                RecordSourceLocation.Limits => Limits,
                RecordSourceLocation.Notebooks => Notebooks,
                RecordSourceLocation.Transcripts => Transcripts,
                RecordSourceLocation.Highlighters => Highlighters,
                RecordSourceLocation.CaseProperties => CaseProperties,
                RecordSourceLocation.Users => Users,
                RecordSourceLocation.Changes => Changes,
                _ => throw new ArgumentOutOfRangeException(nameof(location))
            };
        }

        /// <summary>
        /// Covers the 16 typed media sources. MediaType.None and any unlisted value throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public IRecordSource GetSource(MediaType type)
        {
            return type switch
            {
                MediaType.Document => Documents,
                MediaType.Audiovisual => Audiovisuals,
                MediaType.MediaScript => MediaScripts,
                MediaType.Page => Pages,
                MediaType.AudiovisualSegment => AudiovisualSegments,
                MediaType.MediaScene => MediaScenes,
                MediaType.Treatment => Treatments,
                MediaType.Clip => Clips,
                MediaType.Deposition => Depositions,
                MediaType.Designation => Designations,
                MediaType.Link => Links,
                MediaType.DesignationScript => DesignationScripts,
                MediaType.DepositionSegment => DepositionSegments,
                MediaType.DesignationScene => DesignationScenes,
                MediaType.TimelineScene => TimelineScenes,
                MediaType.TimelineScript => TimelineScripts,
                _ => throw new ArgumentOutOfRangeException(nameof(type))
            };
        }

        /// <summary>
        /// A media record resolves by its MediaType value rather than its CLR type. A notebook
        /// returns directly, other records resolve by type, and a null record gives null.
        /// </summary>
        public IRecordSource GetSource(IRecord record)
        {
            if (record is IMediaRecord media)
                return GetSource(media.MediaType);
            if (record is Notebook)
                return Notebooks;
            return GetSource(record?.GetType());
        }

        /// <summary>
        /// For level sources, the child is the next level down. L4Media has no child branch, so it
        /// falls through and returns null. A concrete media source resolves through its child media
        /// type; a child type that GetSource(MediaType) does not list throws, and a non-child
        /// source yields null from the as cast.
        /// </summary>
        public IChildSource GetChildSource(IRecordSource source)
        {
            if (typeof(IMediaRecord).IsAssignableFrom(source.RecordType))
            {
                if (source.RecordType.IsInterface)
                {
                    if (typeof(IL1Media).IsAssignableFrom(source.RecordType))
                        return (IChildSource)L2Media;

                    if (typeof(IL2Media).IsAssignableFrom(source.RecordType))
                        return (IChildSource)L3Media;

                    if (typeof(IL3Media).IsAssignableFrom(source.RecordType))
                        return (IChildSource)L4Media;
                }
                else
                {
                    var type = MediaRecord.GetMediaType(source.RecordType).GetChildMediaType();
                    return GetSource(type) as IChildSource;
                }
            }

            // Uses exact type equality, unlike the IsAssignableFrom checks in GetSource(Type), so
            // a Notebook subclass source gets null.
            if (typeof(Notebook) == source.RecordType)
                return (IChildSource)source;

            return null;
        }

        /// <summary>
        /// Accepts only media parents and notebooks, and any other parent throws ArgumentException.
        /// A notebook's children come from the Notebooks source itself.
        /// </summary>
        public IChildSource GetChildSource(IParentRecord parent)
        {
            if (parent is IParentMediaRecord mediaParent)
                return (IChildSource)GetSource(mediaParent.MediaType.GetChildMediaType());
            if (parent is Notebook)
                return (IChildSource)Notebooks;

            throw new ArgumentException(nameof(parent));
        }

        /// <summary>
        /// Mirrors GetChildSource(IParentRecord) by stepping one media level up instead of down. A
        /// notebook's parent is also found in Notebooks.
        /// </summary>
        public IRecordSource GetParentSource(IChildRecord child)
        {
            if (child is IChildMediaRecord mediaChild)
                return (IMediaRecordSource)GetSource(mediaChild.MediaType.GetParentMediaType());
            if (child is Notebook)
                return Notebooks;

            throw new ArgumentException(nameof(child));
        }

        #endregion

        #region Fields

        /// <summary>
        /// Set once in the constructor and passed to every source it creates.
        /// </summary>
        protected IDataContext DataContext { get; }

        #endregion

        #region Properties

        /// <summary>
        /// Read-only list of every source built in the constructor, in construction groups rather
        /// than type order.
        /// </summary>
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
        /// Notebook is both the record type and the parent type, because notebooks nest inside
        /// notebooks.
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
        /// <summary>
        /// Level sources typed by interface; each one after L1 names the level above as its parent
        /// type.
        /// </summary>
        public IMediaRecordSource<IL1Media> L1Media { get; }
        public IMediaRecordSource<IL2Media, IL1Media> L2Media { get; }
        public IMediaRecordSource<IL3Media, IL2Media> L3Media { get; }
        public IMediaRecordSource<IL4Media, IL3Media> L4Media { get; }

        #endregion
    }
}
