/*
 * Extension helpers that build record operations out of repository context calls. Read and Write
 * open a context, run the caller's delegate and dispose the context, and Write commits only when
 * the delegate finishes without throwing. The child, clone and notebook helpers load existing
 * children and splice new records into an ordered list. ReassignDisplayOrder then reports which
 * siblings shifted, and inserts and updates are issued as separate calls. Notebook cloning calls
 * InsertClones recursively to copy a branch level by level, handing each level a share of the
 * progress status.
 */
using IRepositoryReadContext = OblaRo.Services.IRepositoryReadContext;
using IRepository = OblaRo.Services.IRepository;
namespace OblaRo.Data;

using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Utils;
using static OblaRo.Guard;

public static class RepositoryExtensions
{
    /// <summary>
    /// Single-record overloads wrap the record in a one-element array and forward it to the batch
    /// call.
    /// </summary>
    public static Task Insert(this IRepositoryReadWriteContext repo, IRecord record)
    {
        return repo.Insert(record.AsReadOnlyArrayOf());
    }

    public static Task Update(this IRepositoryReadWriteContext repo, IRecord record)
    {
        return repo.Update(record.AsReadOnlyArrayOf());
    }

    public static Task Save(this IRepositoryReadWriteContext repo, IRecord record)
    {
        return repo.Save(record.AsReadOnlyArrayOf());
    }

    public static Task Delete(this IRepositoryReadWriteContext repo, IRecord record)
    {
        return repo.Delete(record.AsReadOnlyArrayOf());
    }

    public static Task<IRepositoryReadContext> OpenRead(
        this IRepository repo,
        CancellationToken token)
    {
        // Forwards false as the first argument of the interface's OpenRead.
        return repo.OpenRead(false, token);
    }

    public static async Task Read(this IRepository repo,
        Func<IRepositoryReadContext, Task> asyncAction,
        CancellationToken token = default)
    {
        // The context is disposed after the delegate's task completes, also when it throws.
        using var readCtx = await repo.OpenRead(token);
        await asyncAction(readCtx);
    }

    public static async Task<T> Read<T>(this IRepository repo,
        Func<IRepositoryReadContext, Task<T>> asyncFunc,
        CancellationToken token = default)
    {
        using var readCtx = await repo.OpenRead(token);
        return await asyncFunc(readCtx);
    }

    public static Task Write(this IRepository repo,
        Func<IRepositoryReadWriteContext, Task> asyncAction,
        CancellationToken token = default)
    {
        return repo.WriteInternal(asyncAction, true, token);
    }

    public static Task<T> Write<T>(this IRepository repo,
        Func<IRepositoryReadWriteContext, Task<T>> asyncFunc,
        CancellationToken token = default)
    {
        return repo.WriteInternal(asyncFunc, true, token);
    }

    private static async Task WriteInternal(this IRepository repo,
        Func<IRepositoryReadWriteContext, Task> asyncAction,
        bool commit,
        CancellationToken token = default)
    {
        // If the delegate throws, CommitChanges is skipped and the context is disposed
        // uncommitted.
        using var readWriteCtx = await repo.OpenReadWrite(token);
        await asyncAction(readWriteCtx);
        if (commit)
        {
            await readWriteCtx.CommitChanges();
        }
    }

    private static async Task<T> WriteInternal<T>(this IRepository repo,
        Func<IRepositoryReadWriteContext, Task<T>> asyncFunc,
        bool commit,
        CancellationToken token = default)
    {
        using var readWriteCtx = await repo.OpenReadWrite(token);
        var result = await asyncFunc(readWriteCtx);
        if (commit)
        {
            await readWriteCtx.CommitChanges();
        }

        return result;
    }

    public static async Task InsertChild(this IRepositoryReadWriteContext repo,
        IParentRecord parent,
        int index,
        IChildRecord child)
    {
        // Checked before anything is loaded or changed; a mismatch throws
        // InvalidOperationException.
        if (!parent.CanHaveChild(child))
        {
            throw new InvalidOperationException();
        }
        await InsertChildren(repo, parent, index, child.AsReadOnlyArrayOf());
    }

    public static async Task InsertChildren(this IRepositoryReadWriteContext repo,
        IParentRecord parent,
        int index,
        IReadOnlyArray<IChildRecord> children)
    {
        // Parent notifications are suspended while its child list is edited and written.
        using (parent.BeginNotifySuspensionScope(false))
        {
            await parent.LoadChildren(repo);
            // A negative index appends, and other values are clamped to 0..ChildCount: with 3
            // children, -1 and 10 both give 3, and 1 stays 1.
            index = index < 0 ? parent.ChildCount : index.Constrain(0, parent.ChildCount);
            parent.Children.InsertRange(index, children);

            foreach (var child in children)
            {
                if (child.Name is null)
                {
                    child.SetDefaultName();
                }
            }

            // ReassignDisplayOrder yields the records whose display order changed.
            var updates = parent.Children.ReassignDisplayOrder();
            updates = updates.Except(children).ToReadOnly(); // inserts will handle these

            // The parent is updated first, then the new children are inserted, then the shifted
            // siblings are updated.
            await repo.Update(parent);
            await repo.Insert(children);
            await repo.Update(updates);
        }
    }

    public static async Task<IReadOnlyArray<IMediaRecord>> InsertClones(
        this IRepositoryReadWriteContext repo,
        IReadOnlyArray<IMediaRecord> media)
    {
        var clones = new List<IMediaRecord>();
        var toInsert = new List<IRecord>();
        var toUpdate = new List<IRecord>();

        // Records are gathered into two batches, new records into toInsert and records whose child
        // lists grew into toUpdate, and each batch is written once after the loop.
        foreach (var m in media)
        {
            var clone = (IMediaRecord)m.Clone(false, true);

            // A cloned child joins the original's parent; under a media parent its barcode id and
            // display order are reset to 0.
            if (m is IChildRecord child && child.HasParent)
            {
                if (child.Parent is IParentMediaRecord)
                {
                    if (clone is IChildMediaRecord childMedia)
                    {
                        childMedia.BarcodeId = 0;
                        childMedia.DisplayOrder = 0;
                    }
                }

                child.Parent.Children.Add(clone);
                toUpdate.Add(child.Parent);
            }

            toInsert.Add(clone);

            // The limit is cloned as well, so the clone never shares the original's limit record.
            if (m is IHasLimit withLimit)
            {
                var limit = (Limit)withLimit.Limit.Clone(false, true);
                ((IHasLimit)clone).Limit = limit;
                toInsert.Add(limit);
            }

            // The original's children are loaded, cloned and reordered under the clone, and the
            // clone is queued for update so its child list is written.
            if (m is IParentRecord parent && m.HasChildren)
            {
                await parent.LoadChildren(repo);
                var cloneChildren = parent.Children.ReadOnly.SelectToReadOnly(l => l.Clone(false, true));
                var cloneParent = (IParentRecord)clone;
                cloneParent.Children.SetItems(cloneChildren);

                cloneParent.Children.ReassignDisplayOrder();
                toInsert.AddRange(cloneChildren);
                toUpdate.Add(clone);
            }

            clones.Add(clone);
        }

        // All inserts go out in one call before all updates.
        await repo.Insert(toInsert.AsReadOnlyArray());
        await repo.Update(toUpdate.AsReadOnlyArray());

        // Clones come back in the order of the input media.
        return clones.AsReadOnlyArray();
    }

    public static async Task InsertRootNotebooks(this IRepositoryReadWriteContext repo,
        int index,
        IReadOnlyArray<Notebook> notebooks)
    {
        var notebookSource = repo.GetSource<Notebook>();
        foreach (var notebook in notebooks)
        {
            // A non-root notebook fails this check before anything is read or written.
            AreEqual(notebook.ParentId, 0); // must be root
        }

        // Existing root notebooks are read with the source's default filter and order so that the
        // new ones can be placed among them.
        var range = new RecordRange()
        {
            Filter = notebookSource.GetDefaultFilter(false),
            Order = notebookSource.GetDefaultOrder()
        };

        var existingNotebooks = await repo.Select<Notebook>(range);
        var notebookList = new ChildRecordList<Notebook, Notebook>(null);
        notebookList.SetItems(existingNotebooks);

        // Same rule as InsertChildren: a negative index appends, and other values are clamped.
        index = index < 0 ? notebookList.Count : index.Constrain(0, notebookList.Count);
        notebookList.InsertRange(index, notebooks);

        var reordered = notebookList.ReassignDisplayOrder();

        // local spec requires separate calls - combined causes UNIQUE constraing failure
        await repo.Insert(notebooks);
        await repo.Update(reordered);
    }

    public static Task InsertRootNotebooks(this IRepositoryReadWriteContext repo,
        IReadOnlyArray<Notebook> notebooks)
    {
        // -1 appends after the existing root notebooks.
        return repo.InsertRootNotebooks(-1, notebooks);
    }

    public static Task InsertRootNotebook(this IRepositoryReadWriteContext repo, Notebook notebook)
    {
        return repo.InsertRootNotebooks(-1, notebook.AsReadOnlyArrayOf());
    }

    public static async Task<IReadOnlyArray<Notebook>> InsertClones(
        this IRepositoryReadWriteContext repo,
        IReadOnlyArray<Notebook> notebooks,
        Notebook? parentOfClones,
        int? atIndex,
        IExecutionStatus? status = default)
    {
        status ??= ExecutionStatus.None;
        // The target parent and its ancestors are removed from the input, so no notebook is cloned
        // under itself.
        var parentAncestors = parentOfClones?.FindRelations<Notebook>(RelationScope.Current | RelationScope.Ancestors) ?? ReadOnlyArray<Notebook>.Empty;
        notebooks = notebooks.Where(n => !parentAncestors.ContainsEquivalent(n)).ToReadOnly();

        // Order is kept, so clones[i] matches notebooks[i] in the loop below.
        var clones = notebooks.SelectToReadOnly(n => n.Clone(false, false));
        foreach (var clone in clones)
        {
            clone.IsTargetNotebook = false;
        }

        if (parentOfClones is not null)
        {
            foreach (var clone in clones)
            {
                clone.ChildCount = 0; // will be properly set after insert
            }

            var insertIndex = atIndex ?? parentOfClones.ChildCount;
            await repo.InsertChildren(parentOfClones, insertIndex, clones);
        }
        else
        {
            foreach (var clone in clones)
            {
                clone.ParentId = 0;
                clone.Parent = null;
            }

            // Root clones lose their parent link, and a null atIndex appends.
            await repo.InsertRootNotebooks(atIndex ?? -1, clones);
        }

        // Progress is split evenly: with 4 notebooks each gets 0.25 of the range, and the percent
        // becomes 1/4, 2/4, … after each one. An empty list gives an infinite share, but then the
        // loop never runs.
        var eachPercent = 1.0f / notebooks.Count;
        for (int i = 0; i < notebooks.Count; i++)
        {
            var notebook = notebooks[i];
            // Notebooks that require an attachment or have no children are skipped; the children
            // go to index 0 of the still-empty clone, and that call reports progress within this
            // notebook's share.
            if (!notebook.IsAttachmentRequired && notebook.ChildCount > 0)
            {
                await notebook.LoadChildren(repo);
                // clone is inside child block as a best practice in case custom cloning
                // logic for child media is added to this method in the future.
                // Needs to be outside the loop to get IDs for cloned parents
                await repo.InsertClones(notebook.Children.ReadOnly, clones[i], 0, status.ToRange(eachPercent));
            }
            status.SetPercentComplete(i + 1, notebooks.Count);
        }

        return clones;
    }

    public static async Task<IReadOnlyArray<Notebook>> InsertNotebooks(
        this IRepositoryReadWriteContext repo,
        IReadOnlyArray<ICaseRecord> content,
        Notebook parent,
        int? atIndex = default,
        IExecutionStatus? status = default)
    {
        IsNotNull(parent);
        var inserted = new List<Notebook>();
        using var sus = parent.BeginNotifySuspensionScope(true);
        await parent.LoadChildren(repo);
        // Unlike InsertChildren, a negative atIndex is clamped to 0 here, so -1 inserts at the
        // front; null appends.
        var insertIndex = (atIndex ?? parent.ChildCount).Constrain(0, parent.ChildCount);
        foreach (var cr in content)
        {
            status?.ThrowIfCancellationRequested();
            // A media record is used as is, and a notebook contributes its attachment; either
            // becomes a new child notebook wrapping that media.
            var mr = cr as IMediaRecord ?? (cr as Notebook)?.Attachment;
            if (mr is not null) // single item
            {
                var notebook = parent.CreateChild();
                notebook.Attachment = mr;
                notebook.Parent = parent;
                notebook.ParentId = parent.AutoId;
                // The new notebook is saved before it joins the parent's list, and the parent is
                // then saved with it in place.
                await repo.Save(notebook);

                parent.Children.Insert(insertIndex, notebook);
                await repo.Save(parent);
                inserted.Add(notebook);
                insertIndex++;
            }
            else if (cr is Notebook { Attachment: null } remoteNotebook) // notebook branch
            {
                // A notebook without an attachment is copied as a whole branch. If it is the
                // parent or one of its ancestors, InsertClones filters it out and returns nothing,
                // leaving the index unchanged. Items that are neither media nor notebooks are
                // skipped.
                var insertedChildren = await repo
                .InsertClones(remoteNotebook.AsReadOnlyArrayOf(), parent, insertIndex);
                inserted.AddRange(insertedChildren);
                insertIndex += insertedChildren.Count;
            }
            // The index advances by the number of notebooks actually inserted for each content item.
        }

        // Only top-level notebooks are returned, in insertion order; the descendants cloned with a
        // branch are not included.
        return inserted.AsReadOnlyArray();
    }
}
