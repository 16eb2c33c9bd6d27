using OblaRo.Services;

namespace OblaRo.Data;

/// <summary>
/// A repository scope that reads and writes records in one transaction.
/// </summary>
public interface IRepositoryReadWriteContext : IRepositoryReadContext, IRepositoryWriteContext
{
}
