using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Messaging;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;
using IRepository = OblaRo.Services.IRepository;

namespace OblaRo.Models;

/// <summary>
/// Represents an item that contains a collection of child records.
/// </summary>
public interface IParentRecordBase : ICaseRecord, IParent
{
    /// <summary>
    /// Indicates whether the instance can house the specified media record as
    /// its attachment.
    /// </summary>
    bool CanChildHaveAttachment(IMediaRecord source);

    /// <summary>
    /// Indicates whether the child list has been loaded from the database.
    /// </summary>
    bool HasLoadedChildren { get; }

    /// <summary>
    /// Gets or sets the number of children the type has.
    /// </summary>
    /// <remarks>
    /// This value reflects the number of child records
    /// in the underlying source, regardless of whether the
    /// child records have been loaded in memory.
    /// </remarks>
    int ChildCount { get; set; }

    /// <summary>
    /// False when the parent keeps a fixed child order.
    /// </summary>
    bool CanReorderChildren { get; }

    /// <summary>
    /// Fills the in-memory children from the repository; see HasLoadedChildren.
    /// </summary>
    Task LoadChildren(IRepository repo);
    Task LoadChildren(IRepositoryReadContext repo);

    /// <summary>Asynchronously loads and returns the parent's direct children.</summary>
    /// <param name="repo">The repository.</param>
    /// <param name="doNotUseChildCollection">
    /// If true, the returned children will not be added, or will not be added,
    /// to this instance's in-memory child collection.
    /// Otherwise, the returned children be added, or will already
    /// been added, to this instance's in-memory child collections.
    /// </param>
    /// <returns>A read-only array containing all direct children.</returns>
    Task<IReadOnlyArray<IChildRecord>> GetChildren(IRepositoryReadContext repo, bool doNotUseChildCollection = false);

    /// <summary>
    /// Occurs when any descendant of the type undergoes any status change, i.e. if any descendant's
    /// <see cref="IRecord.Changed"/> event is triggered, or if a child is added, removed, or replaced.
    /// </summary>
    event EventHandler? DescendantsChanged;

    /// <summary>Occurs when a descendant has been deleted.</summary>
    /// <remarks>
    /// Only compatible descendants will cause this event to be raised. See <see cref="CanChildHaveAttachment(IMediaRecord)"/> for
    /// more information.
    /// </remarks>
    event EventHandler<RecordKeysEventArgs>? ChildAssociatedDeleted;
}
