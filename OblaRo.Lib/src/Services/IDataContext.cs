/*
 * Gives data code its database access, record creation, serialization and field providers, along
 * with three work operations and shared settings.
 */
using System;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Services;

public interface IDataContext
{
    /// <summary>
    /// The delegate receives the DataFieldList to fill for the given type and serializing type.
    /// </summary>
    IDataFieldProvider GetFields(Type type, DataObjectType serializingType, Action<DataFieldList> fillFieldsDelegate);

    /// <summary>
    /// Try pattern: the out path is always assigned, so it should be read only when the result is
    /// true.
    /// </summary>
    bool TryFindCaseDatabasePath(string caseFolderPath, out string caseDbPath);
    /// <summary>
    /// The settings are optional here but required for the case database below.
    /// </summary>
    IFileDatabase GetDatabase(string dbPath, DatabaseSettings? settings = null);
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
