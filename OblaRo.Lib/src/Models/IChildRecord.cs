/*
 * Case record placed under a parent, ordered by DisplayOrder. Sibling and index lookups are
 * asynchronous and read through a repository context. Dirty flags and previous values for display
 * order and parent track pending moves, so a reparent or reorder can be compared against its prior
 * state.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Data;
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;

namespace OblaRo.Models;

public interface IChildRecord : ICaseRecord, IChild
{
    /// <summary>
    /// Redeclared with new, this Parent hides the inherited IChild one when reached through this
    /// interface.
    /// </summary>
    new IParentRecord Parent { get; set; }

    event EventHandler AncestorsChanged;

    Task<int> GetChildIndex(IRepositoryReadContext repo);
    Task<IChildRecord> GetPreviousSibling(IRepositoryReadContext repo);
    Task<IChildRecord> GetNextSibling(IRepositoryReadContext repo);

    int DisplayOrder { get; set; }
    int ParentPrimaryKey { get; set; }
    RecordKey ParentKey { get; }
    bool CanBeReparented { get; }
    bool IsDisplayOrderDirty { get; }
    bool IsParentPrimaryKeyDirty { get; }
    int PreviousDisplayOrder { get; }
    IParentRecord PreviousParent { get; }
    bool IsParentRequired { get; }
}
