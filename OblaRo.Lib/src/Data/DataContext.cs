/*
 * Acts as the single shared data context. It picks a database implementation from a file path,
 * builds records through their IDataContext constructor and hands out one field provider per
 * record type. The constructor stores the injected database factories and publishes itself to
 * DataObjectExtensions, so data objects can reach the context without being passed it. File
 * checks, settings and the current case all come from the OblaRo context given to the base class.
 * The companion extensions resolve record paths against the held case and build media records from
 * a MediaType.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Autofac;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.IO.Formats;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Services;
using OblaRo.Threading;
using Timer = System.Threading.Timer;

namespace OblaRo.Data;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IDataContext))]
public class DataContext : ContextBase, IDataContext
{
    private readonly Func<string, DatabaseSettings, IMdbDatabase> _mdbDbFactory;
    private readonly Func<string, DatabaseSettings, ISqliteDatabase> _sqliteDbFactory;
    private readonly Func<string, DatabaseSettings, ISqliteCaseDatabase> _caseDbFactory;
    private readonly Lazy<IRecordSources> _recordSources;
    private readonly ConcurrentDictionary<Type, IDataFieldProvider> _fieldProviders = new ConcurrentDictionary<Type, IDataFieldProvider>();
    private readonly ConcurrentDictionary<Type, Func<IDataContext, IRecord>> _factories = new ConcurrentDictionary<Type, Func<IDataContext, IRecord>>();

    public ISerializer DataSerializer { get; } = new JsonSerializer();

	public DataContext(
        Func<string, DatabaseSettings, IMdbDatabase> mdbDbFactory,
        Func<string, DatabaseSettings, ISqliteDatabase> sqliteDbFactory,
        Func<string, DatabaseSettings, ISqliteCaseDatabase> caseDbFactory, 
        IWorkList workList,
		Lazy<IRecordSources> recordSources,
        IOblaRoContext oblaRoContext)
        : base(oblaRoContext)
    {
        // This is a static assignment, so the most recently constructed context is the one the
        // extension methods see; that matches the single-instance registration.
        DataObjectExtensions.DataContext = this;
		_mdbDbFactory = mdbDbFactory;
        _sqliteDbFactory = sqliteDbFactory;
        _caseDbFactory = caseDbFactory;
		_recordSources = recordSources;
        WorkList = workList;

        // The tools and upgrade operations are tied to the dispatcher of the constructing thread,
        // while the cache operation is given none.
        UtilityOp = new WorkOperation("Database tools", TaskDispatcher.CurrentThread, workList);
		UpgradeOp = new WorkOperation("Upgrade database", TaskDispatcher.CurrentThread, workList);
		CacheOp = new WorkOperation("Cache records", workList);
    }

    /// <summary>
    /// Probes the case folder for a file named oc_dbase and returns true with the first one found,
    /// in the order .sqlite, .mdb, .db, .accdb. For example, a folder holding both oc_dbase.mdb and
    /// oc_dbase.sqlite yields the .sqlite path.
    /// </summary>
    public bool TryFindCaseDatabasePath(string caseFolderPath, out string caseDbPath)
    {
        const string kCaseDbName = "oc_dbase";

		var caseDbPathMdbx = Path.Combine(caseFolderPath, kCaseDbName + ".accdb");
		var caseDbPathMdb = Path.Combine(caseFolderPath, kCaseDbName + ".mdb");
		var caseDbPathDb = Path.Combine(caseFolderPath, kCaseDbName + ".db");
	    var caseDbPathSqlite = Path.Combine(caseFolderPath, kCaseDbName + ".sqlite");

        caseDbPath = null;
        
	    if (FileManager.IsFile(caseDbPathSqlite)) {
		    caseDbPath = caseDbPathSqlite;
	    }
        else if (FileManager.IsFile(caseDbPathMdb)) {
            caseDbPath = caseDbPathMdb;
        }
        else if (FileManager.IsFile(caseDbPathDb)) {
            caseDbPath = caseDbPathDb;
        }
        else if (FileManager.IsFile(caseDbPathMdbx)) {
            caseDbPath = caseDbPathMdbx;
        }
        
        return caseDbPath != null;
    }

    /// <summary>
    /// Builds a record by invoking its public constructor that takes an IDataContext, passing this
    /// context. A type without such a constructor throws ArgumentException before any instance is
    /// made.
    /// </summary>
    public TRecord CreateRecord<TRecord>() where TRecord : class, IRecord
    {
        var type = typeof(TRecord);

        if (!_factories.TryGetValue(type, out var factory)) {

            var ctor = type.GetConstructor(new[] { typeof(IDataContext) }) ??
                       throw new ArgumentException($"Cannot create record of type '{type.Name}'.");

            factory = _ => (IRecord)ctor.Invoke(new object[] { this });
        }

        // The result is cast down to TRecord and guarded, so a mismatched factory fails here
        // instead of returning null.
        var record = factory(this) as TRecord;
		Guard.IsNotNull(record);
        return record;
	}

    /// <summary>
    /// GetOrAdd keys on type alone. serializingType and fillFieldsDelegate are used only when the
    /// type has no provider yet; later calls get the stored provider.
    /// </summary>
    public IDataFieldProvider GetFields(Type type, DataObjectType serializingType, Action<DataFieldList> fillFieldsDelegate)
    {
        return _fieldProviders.GetOrAdd(type, _ => new DataFieldProvider(type, serializingType, fillFieldsDelegate));
    }

    /// <summary>
    /// A Jet path goes to the MDB factory, otherwise a SQLite path goes to the SQLite factory, and
    /// anything else throws ArgumentException. Null settings are replaced by a fresh instance with
    /// its defaults set.
    /// </summary>
    public virtual IFileDatabase GetDatabase(string dbPath, DatabaseSettings? settings = null)
    {
        if (settings == null) {
            settings = new DatabaseSettings();
            settings.SetDefaults();
        }

        if (FileManager.IsMsJetPath(dbPath)) {
            return _mdbDbFactory(dbPath, settings);
        }
        if (FileManager.IsSqlitePath(dbPath)) {
	        return _sqliteDbFactory(dbPath, settings);
	    }
	    throw new ArgumentException("Unknown database type.");
    }

    /// <summary>
    /// Case databases open only from SQLite paths; any other path throws before the factory runs.
    /// </summary>
    public virtual ICaseDatabase GetCaseDatabase(string caseDbPath, DatabaseSettings? settings)
    {
        if (!FileManager.IsSqlitePath(caseDbPath)) {
            throw new ArgumentException("Unknown database type.");
        }

        return _caseDbFactory(caseDbPath, settings);
    }

	public IRecordSources RecordSources => _recordSources.Value;

	public IWorkList WorkList { get; }
    public WorkOperation CacheOp { get; }
    public WorkOperation UpgradeOp { get; }
    public WorkOperation UtilityOp { get; }
    public IFileManager FileManager => OblaRoContext.FileManager;
    public IAppSettings AppSettings => OblaRoContext.AppSettings;
    public ICaseProvider Case => OblaRoContext.Case;
}

public static class DataContextExtensions
{
    /// <summary>
    /// Creates a throwaway record only to read its field layout. The layout must have a primary key
    /// field, and also a parent foreign key field when that is requested.
    /// </summary>
    public static DataFieldsInfo CreateFieldsInfo<TRecord>(this IDataContext dataContext, bool isParentForeignKeyRequired = false) where TRecord : class, IRecord
    {
        var info = dataContext.CreateRecord<TRecord>().DataFields.ToInfo();

        Guard.IsNotNull(info.PrimaryKeyField);
        if (isParentForeignKeyRequired) {
	        Guard.IsNotNull(info.ParentForeignKeyField);
		}

        return info;
    }

    /// <summary>
    /// Holds the current case for the whole lookup and throws CaseNotAvailableException when no
    /// case can be held. Returns null for a null record, a default folder kind, or a missing case
    /// folder or relative path. Otherwise it joins the case folder for the record's kind with the
    /// record's relative folder path.
    /// </summary>
    public static string? GetAbsoluteFolderPath(this IDataContext dataContext, IRecordWithFile record)
    {
        if (!dataContext.Case.TryHold(out var cc)) {
            throw new CaseNotAvailableException();
        }
        using (cc) {
            var kind = record?.GetCaseFolder() ?? default;
            if (kind == default) {
                return null;
            }
            var caseFolderPath = cc.CasePaths.GetAbsoluteFolderPath(kind);
            var relativePath = record!.GetRelativeFolderPath();
            if (relativePath == null || caseFolderPath == null) {
                return null;
            }
            return Path.Combine(caseFolderPath, relativePath);
        }
    }

    /// <summary>
    /// Same lookup, but it joins the relative file path instead. Path.Combine returns its second
    /// argument when that argument is rooted, so an absolute stored path comes back unchanged.
    /// </summary>
    public static string? GetAbsoluteFilePath(this IDataContext dataContext, IRecordWithFile record)
    {
        if (!dataContext.Case.TryHold(out var cc)) {
            throw new CaseNotAvailableException();
        }
        using (cc) {
	        var kind = record?.GetCaseFolder() ?? default;
	        if (kind == default) {
		        return null;
	        }
            var caseFolderPath = cc.CasePaths.GetAbsoluteFolderPath(kind);
            var relativePath = record?.GetRelativeFilePath();
            if (relativePath == null || caseFolderPath == null) {
				return null;
            }
            return Path.Combine(caseFolderPath, relativePath);
        }
    }

    /// <summary>
    /// Maps each listed media type to a new record of the matching class bound to the context; any
    /// other value throws ArgumentException naming the type.
    /// </summary>
    public static IMediaRecord CreateRecord(this IDataContext dataContext, MediaType mediaType)
    {
        IMediaRecord record = mediaType switch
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
            _ => throw new ArgumentException("Cannot create media type: " + mediaType.ToString())
        };

        return record;
    }
}
