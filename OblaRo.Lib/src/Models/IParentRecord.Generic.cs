using OblaRo.Collections;
using OblaRo.Data;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;
using IRepository = OblaRo.Services.IRepository;

namespace OblaRo.Models;

/// <summary>
/// Represents a record with a collection of child records. This type is the parent
/// object in a parent-child hierarchy.
/// </summary>
/// <typeparam name="TSelf">The type of this instance.</typeparam>
/// <typeparam name="TChild">The type of child records in the list</typeparam>
public interface IParentRecord<TSelf, TChild> : IParentRecord, IParent<TChild>
    where TSelf : IParentRecord<TSelf, TChild>
    where TChild : class, IChildRecord
{
    /// <summary>
    /// Typed version returning TChild rather than IChildRecord.
    /// </summary>
    Task<IReadOnlyArray<TChild>> GetChildren(IRepository repo);
    /// <summary>
    /// Hides the base GetChildren so results come back typed as TChild.
    /// </summary>
    new Task<IReadOnlyArray<TChild>> GetChildren(IRepositoryReadContext repo, bool doNotUseChildCollection = false);

    /// <summary>
    /// Creates a new child instance in context of the parent instance.
    /// </summary>
    /// <remarks>
    /// The new child will not automatically be added to the <see cref="Children"/> list. Use
    /// this method to create a child instance to pass to <see cref="IDataRepository.ImportChild(int, Guid, IRecord)"/>
    /// or <see cref="IDataRepository.AsyncImportChild(int, Guid, IRecord)"/>.
    /// </remarks>
    new TChild CreateChild();

    /// <summary>
    /// Typed child list; null until the children have been loaded.
    /// </summary>
    new IChildRecordList<TChild>? Children { get; }
}
