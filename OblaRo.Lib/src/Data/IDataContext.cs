/*
 * Gives data code one place to reach databases, new records, field lists, the file manager, the
 * serializer, record sources, app settings and the open case, along with three WorkOperation
 * properties.
 */
using System;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Data;

public interface IDataContext
{
    IDataFieldProvider GetFields(Type type, DataObjectType serializingType, Action<DataFieldList> fillFieldsDelegate);

    /// <summary>
    /// Uses the Try pattern: the bool gives the outcome and caseDbPath carries the path found under
    /// caseFolderPath.
    /// </summary>
    bool TryFindCaseDatabasePath(string caseFolderPath, out string caseDbPath);

    IFileDatabase GetDatabase(string dbPath, DatabaseSettings settings = default);

    /// <summary>
    /// Unlike GetDatabase, settings has no default here and must be passed.
    /// </summary>
    ICaseDatabase GetCaseDatabase(string caseDbPath, DatabaseSettings settings);

    TRecord CreateRecord<TRecord>() where TRecord : class, IRecord;

    WorkOperation UpgradeOp { get; }

    WorkOperation CacheOp { get; }

    WorkOperation UtilityOp { get; }

    IFileManager FileManager { get; }

    ISerializer DataSerializer { get; }

    IRecordSources RecordSources { get; }

    IAppSettings AppSettings { get; }

    ICaseProvider Case { get; }
}
