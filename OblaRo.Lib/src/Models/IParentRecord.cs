using OblaRo.Collections;
using OblaRo.Data;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;
using IRepository = OblaRo.Services.IRepository;

namespace OblaRo.Models;

/// <summary>
/// Non-generic parent whose children are handled as IChildRecord.
/// </summary>
public interface IParentRecord : IParentRecordBase
{
    /// <summary>
    /// Overloads accept either a full repository or a read context.
    /// </summary>
    Task<IChildRecord> GetChildAt(int index, IRepository repo);
    Task<IChildRecord> GetChildAt(int index, IRepositoryReadContext repo);

    /// <summary>
    /// Creates a new child instance in context of the parent instance.
    /// </summary>
    /// <remarks>
    /// The new child will not automatically be added to
    /// the <see cref="Children"/> list. Use this method to create
    /// a child to be passed to the <see cref="IDataRepository.ImportChild(int, Guid, IRecord)"/>
    /// or <see cref="IDataRepository.AsyncImportChild(int, Guid, IRecord)"/> methods.
    /// </remarks>
    IChildRecord CreateChild();

    /// <summary>
    /// Null until the children have been loaded or created.
    /// </summary>
    IChildRecordList? Children { get; }
}
