/*
 * Provides data services: it locates a case database file, opens database objects through injected
 * factories chosen by file type, creates records by reflection, and caches field providers by
 * type. The constructor publishes this instance through the static
 * DataObjectExtensions.DataContext, so data objects reach whichever instance was built last. Three
 * work operations are created for database tools, upgrades and record caching.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using System.Collections.Concurrent;
using System.Reflection;

namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IDataContext))]
public class DataContext : ContextBase, IDataContext
{
    public ISerializer DataSerializer { get; } = new JsonSerializer();

    private readonly Func<string, DatabaseSettings, IMdbDatabase> _mdbDbFactory;
    private readonly Func<string, DatabaseSettings, ISqliteDatabase> _sqliteDbFactory;
    private readonly Func<string, DatabaseSettings, ISqliteCaseDatabase> _caseDbFactory;
    private readonly ConcurrentDictionary<Type, IDataFieldProvider> _fieldProviders = [];
    private readonly ConcurrentDictionary<Type, Func<IDataContext, IRecord>?> _factories = [];
    private readonly Lazy<IRecordSources> _recordSources;

    public DataContext(Func<string, DatabaseSettings, IMdbDatabase> mdbDbFactory, Func<string, DatabaseSettings, ISqliteDatabase> sqliteDbFactory,
                       Func<string, DatabaseSettings, ISqliteCaseDatabase> caseDbFactory,
                       IWorkList workList, Lazy<IRecordSources> recordSources,
                       IOblaRoContext oblaRoContext)
        : base(oblaRoContext)
    {
        // Static assignment, shared by every caller of the data-object extensions.
        DataObjectExtensions.DataContext = this;
        _mdbDbFactory = mdbDbFactory;
        _sqliteDbFactory = sqliteDbFactory;
        _caseDbFactory = caseDbFactory;
        _recordSources = recordSources;
        WorkList = workList;

        // NOTE: The database must be OPENED on the main thread so that its LCID 
        // is set to the system's LCID (required for the source database).
        UtilityOp = new WorkOperation("Database tools", TaskDispatcher.CurrentThread, workList);
        UpgradeOp = new WorkOperation("Upgrade database", TaskDispatcher.CurrentThread, workList);
        // Record caching has no dispatcher argument, unlike the two database operations above.
        CacheOp = new WorkOperation("Cache records", workList);
    }

    /// <summary>
    /// Attempts to find the database file in the specified case folder.
    /// </summary>
    public bool TryFindCaseDatabasePath(string caseFolderPath, out string? caseDbPath)
    {
        const string CaseDbName = "oc_dbase";

        var accdbPath = Path.Combine(caseFolderPath, CaseDbName + ".accdb");
        var mdbPath = Path.Combine(caseFolderPath, CaseDbName + ".mdb");
        var dbPath = Path.Combine(caseFolderPath, CaseDbName + ".db");
        var sqlitePath = Path.Combine(caseFolderPath, CaseDbName + ".sqlite");

        caseDbPath = null;

        // Checks in a fixed order, .sqlite, .mdb, .db and then .accdb, and the first existing file
        // wins; when none exists the out value stays null and the result is false.
        if (OblaRoContext.FileManager.IsFile(sqlitePath))
        {
            caseDbPath = sqlitePath;
        }
        else if (OblaRoContext.FileManager.IsFile(mdbPath))
        {
            caseDbPath = mdbPath;
        }
        else if (OblaRoContext.FileManager.IsFile(dbPath))
        {
            caseDbPath = dbPath;
        }
        else if (OblaRoContext.FileManager.IsFile(accdbPath))
        {
            caseDbPath = accdbPath;
        }

        return caseDbPath is not null;
    }

    public TRecord CreateRecord<TRecord>() where TRecord : class, IRecord
    {
        var type = typeof(TRecord);
        // Looks in the factory cache first. On a miss it finds a public constructor that takes an
        // IDataContext and throws ArgumentException when there is none.
        if (!_factories.TryGetValue(type, out var factory))
        {
            var ctor = type.GetConstructor([typeof(IDataContext)]) ?? throw new ArgumentException($"Cannot create record of type '{type.Name}'.");
            factory = c => (IRecord)ctor.Invoke([this]);
        }

        // A cached null factory, or an instance not assignable to TRecord, leaves the output null,
        // and the guard then throws.
        var output = factory?.Invoke(this) as TRecord;
        Guard.IsNotNull(output, "record");

        return output;
    }

    public IDataFieldProvider GetFields(Type type, DataObjectType serializingType, Action<DataFieldList> fillFieldsDelegate)
    {
        // One provider per type: the serializing type and fill delegate of the first call are
        // kept, and later calls for that type get the cached provider.
        return _fieldProviders.GetOrAdd(type, _ => new DataFieldProvider(type, serializingType, fillFieldsDelegate));
    }

    public virtual IFileDatabase GetDatabase(string dbPath, DatabaseSettings? settings = null)
    {
        // A missing settings object is replaced by a new one with its defaults applied; supplied
        // settings are used as given.
        if (settings == null)
        {
            settings = new();
            settings.SetDefaults();
        }

        // The Jet check runs before the SQLite check, so a path matching both goes to the MDB
        // factory; a path matching neither throws.
        if (OblaRoContext.FileManager.IsMsJetPath(dbPath))
            return _mdbDbFactory(dbPath, settings);
        if (OblaRoContext.FileManager.IsSqlitePath(dbPath))
            return _sqliteDbFactory(dbPath, settings);

        throw new ArgumentException("Unknown database type.");
    }

    public virtual ICaseDatabase GetCaseDatabase(string caseDbPath, DatabaseSettings settings)
    {
        // Only SQLite paths are accepted for case databases, even though the path search above can
        // also return Jet file names.
        if (!OblaRoContext.FileManager.IsSqlitePath(caseDbPath))
            throw new ArgumentException("Unknown database type.");
        return _caseDbFactory(caseDbPath, settings);
    }

    /// <summary>
    /// Gets a factory to find and create abstractly-typed records on demand.
    /// </summary>
    public IRecordSources RecordSources => _recordSources.Value;

    public IWorkList WorkList { get; }
    public WorkOperation CacheOp { get; }
    public WorkOperation UpgradeOp { get; }
    public WorkOperation UtilityOp { get; }

    public IFileManager FileManager => OblaRoContext.FileManager;
    public IAppSettings AppSettings => OblaRoContext.AppSettings;
    public ICaseProvider Case => OblaRoContext.Case;
}
