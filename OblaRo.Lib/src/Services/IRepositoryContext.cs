using OblaRo.Data;

namespace OblaRo.Services;

/// <summary>
/// A scope of reading or writing a case's records, within one transaction of its database.
/// Disposing it ends the transaction.
/// </summary>
public interface IRepositoryContext : IRecordSourceProvider, IRecordFactory, IDisposable
{
    /// <summary>
    /// Gets a value indicating whether the scope can write.
    /// </summary>
    bool IsWriteable { get; }

    DatabaseAccess Access { get; }
}
