namespace OblaRo.Services;

using System.Linq;
using Collections;
using Data;
using Extensions;
using Models;
using Threading;

/// <summary>
/// Provides extensions for the <see cref="IRepositoryReadWriteContext"/> class
/// </summary>
public static class RepositoryExtensions
{
    /// <summary>
    /// Inserts a <see cref="IRecord"/> into the database
    /// </summary>
    public static Task Insert(this IRepositoryReadWriteContext repo, IRecord record) =>
        repo.Insert(record.AsReadOnlyArrayOf());

    /// <summary>
    /// Updates a <see cref="IRecord"/> in the database
    /// </summary>
    public static Task Update(this IRepositoryReadWriteContext repo, IRecord record) =>
        repo.Update(record.AsReadOnlyArrayOf());

    /// <summary>
    /// Saves changes to a <see cref="IRecord"/> in the database
    /// </summary>
    public static Task Save(this IRepositoryReadWriteContext repo, IRecord record) =>
        repo.Save(record.AsReadOnlyArrayOf());

    /// <summary>
    /// Deletes a <see cref="IRecord"/> from the database
    /// </summary>
    public static Task Delete(this IRepositoryReadWriteContext repo, IRecord record) =>
        repo.Delete(record.AsReadOnlyArrayOf());

    /// <summary>
    /// Opens a <see cref="IRepositoryReadContext"/> used to read and select
    /// records from the database and awaits a single asynchronous operation
    /// on it before closing it
    /// </summary>
    public static Task<IRepositoryReadContext> OpenRead
    (
        this IRepository repo,
        CancellationToken token
    ) => repo.OpenRead(false, token);

    /// <summary>
    /// Opens a <see cref="IRepositoryReadContext"/> used to read and select
    /// records from the database and awaits a single asynchronous operation
    /// on it before closing it
    /// </summary>
    public static async Task Read
    (
        this IRepository repo,
        Func<IRepositoryReadContext, Task> asyncAction,
        CancellationToken token = default
    )
    {
        // The context is disposed after the action completes, whether or not the action throws.
        using var _ = await repo.OpenRead(token);
        await asyncAction(_);
    }

    /// <summary>
    /// Opens a <see cref="IRepositoryReadContext"/> used to read and select
    /// records from the database and awaits a single asynchronous operation
    /// on it before closing it.
    /// </summary>
    public static async Task<T> Read<T>
    (
        this IRepository repo,
        Func<IRepositoryReadContext, Task<T>> asyncFunc,
        CancellationToken token = default
    )
    {
        using var _ = await repo.OpenRead(token);
        return await asyncFunc(_);
    }

    /// <summary>
    /// Opens a <see cref="IRepositoryReadWriteContext"/> used to modify the
    /// database (insert, update, delete records) and awaits a single asynchronous
    /// operation on it before closing it. <see
    /// cref="IRepositoryWriteContext.CommitChanges"/> is automatically called
    /// upon successful return.
    /// </summary>
    public static Task Write
    (
        this IRepository repo,
        Func<IRepositoryReadWriteContext, Task> asyncAction,
        CancellationToken token = default
    ) => WriteInternal(repo, asyncAction, true, token);

    /// <summary>
    /// Opens a <see cref="IRepositoryReadWriteContext"/> used to modify the
    /// database (insert, update, delete records) and awaits a single asynchronous
    /// operation on it before closing it. <see
    /// cref="IRepositoryWriteContext.CommitChanges"/> is automatically called
    /// upon successful return.
    /// </summary>
    public static Task<T> Write<T>
    (
        this IRepository repo,
        Func<IRepositoryReadWriteContext, Task<T>> asyncFunc,
        CancellationToken token = default
    ) => WriteInternal(repo, asyncFunc, true, token);

    private static async Task WriteInternal
    (
        this IRepository repo,
        Func<IRepositoryReadWriteContext, Task> asyncAction,
        bool commit,
        CancellationToken token = default
    )
    {
        // If the action throws, the commit is skipped and the context is disposed without
        // committing.
        using var _ = await repo.OpenReadWrite(token);
        await asyncAction(_);

        if (commit)
        {
            // Commit happens before the using scope disposes the context.
            await _.CommitChanges();
        }
    }

    private static async Task<T> WriteInternal<T>
    (
        this IRepository repo,
        Func<IRepositoryReadWriteContext, Task<T>> asyncFunc,
        bool commit,
        CancellationToken token = default
    )
    {
        using var _ = await repo.OpenReadWrite(token);
        var result = await asyncFunc(_);

        if (commit)
        {
            await _.CommitChanges();
        }

        return result;
    }

    /// <summary>
    /// Inserts a <see cref="IChildRecord"/> into the database at the
    /// specified position within the parent's child collection
    /// </summary>
    public static async Task InsertChild
    (
        this IRepositoryReadWriteContext repo,
        IParentRecord parent,
        int index,
        IChildRecord child
    )
    {
        // Checked before anything is loaded or changed, so a rejected child leaves the parent
        // untouched.
        if (!parent.CanHaveChild(child))
        {
            throw new InvalidOperationException();
        }

        await repo
            .InsertChildren(parent, index, child.AsReadOnlyArrayOf());
    }

    /// <summary>
    /// Like <see cref="IRepositoryWriteContext.Insert(Collections.IReadOnlyArray{IRecord},
    /// Threading.CancellationToken)"/>, but ensures the correct hierarchy order between
    /// teh <see cref="IChildRecord"/> instances in the collections
    /// </summary>
    public static async Task InsertChildren
    (
        this IRepositoryReadWriteContext repo,
        IParentRecord parent,
        int index,
        Collections.IReadOnlyArray<IChildRecord> children
    )
    {
        // Change notifications on the parent are held back until the whole insert finishes.
        using var _ = parent.BeginNotifySuspensionScope(false);

        //
        // Load children to ensure proper display order further down
        //

        await parent.LoadChildren(repo);

        //
        // Add the children to the parent's collection
        //

        index = index < 0
            ? parent.ChildCount
            : index.Constrain(0, parent.ChildCount);

        parent.Children
            .InsertRange(index, children);

        //
        // Set default names so these records get initial names instead of
        // taking on the name of their parent (inherited names)
        //

         foreach (var child in children)
        {
            // Only unnamed children get a default name. Names that are already set are kept.
            if (child.Name is null)
            {
                child.SetDefaultName();
            }
        }

        //
        // Reassign display orders for sibling records (ones that may have
        // been inserted after the new relationships)
        //

        var updates = parent.Children.ReassignDisplayOrder();
        // New children are removed from the update set because they are inserted below, not
        // updated.
        updates = updates
            .Except(children)
            .ToReadOnly();

        //
        // Update any records with updated relationships
        //

        await repo.Update(parent);

        //
        // Now we can save the new records to the database with the correct
        // hierarchy order
        //

        await repo.Insert(children);
        await repo.Update(updates);
    }

    /// <summary>
    /// Creates clone copies of the specified source <see cref="IMediaRecord"/>
    /// records, including any child records and/or <see cref="Limit"/> objects, and
    /// inserts them into the database.
    /// </summary>
    /// <returns>The inserted records</returns>
    public static async Task<Collections.IReadOnlyArray<IMediaRecord>> InsertClones
    (
        this IRepositoryReadWriteContext repo,
        Collections.IReadOnlyArray<IMediaRecord> media
    )
    {
        List<IMediaRecord> clones = [];
        List<IRecord> toInsert = [];
        List<IRecord> toUpdate = [];

        foreach (var source in media)
        {
            var clone = (IMediaRecord) source.Clone();

            //
            // Fix parent-child relationship
            //

            if (source is IChildRecord child && child.HasParent)
            {
                // Only under a media parent are BarcodeId and DisplayOrder reset, so the clone
                // takes fresh values.
                if (child.Parent is IParentMediaRecord)
                {
                    if (clone is IChildMediaRecord clonedChild)
                    {
                        clonedChild.BarcodeId = 0;
                        clonedChild.DisplayOrder = 0;
                    }
                }

                // The clone joins the source's parent, and that parent is queued for update.
                child.Parent.Children.Add(clone);
                toUpdate.Add(child.Parent);
            }

            //
            // Queue current insert
            //

            toInsert.Add(clone);

            //
            // Clone and queue limit clone insert if required
            //

            if (source is IHasLimit sourceHasLimit)
            {
                // The limit is cloned as a separate record and inserted alongside the clone.
                var clonedLimit = sourceHasLimit.Limit.Clone();
                clone.As<IHasLimit>().Limit = clonedLimit;
                toInsert.Add(clonedLimit);
            }

            //
            // Clone all child records if required and queue insert/update
            //

            if (source is IParentRecord sourceParent && source.HasChildren)
            {
                //
                // Get children of the record being cloned
                //

                await sourceParent.LoadChildren(repo);
                var clonedChildren = sourceParent.Children.ReadOnly
                    .SelectToReadOnly(l => l.Clone());

                //
                // Copy new clone list into parent (don't replace), then
                // appropriatedly reassign display order, et al. Parent
                // relationship of the children doesn't need to be reassigned.
                //

                var children = clone.As<IParentRecord>().Children;
                // SetItems fills the existing collection rather than replacing it. Display order
                // is then renumbered for the clones.
                children.SetItems(clonedChildren);
                children.ReassignDisplayOrder();

                //
                // Queue the new child and the updated parent
                //

                toInsert.AddRange(clonedChildren);
                toUpdate.Add(clone);
            }

            clones.Add(clone);
        }

        // All inserts run before all updates, so updated parents refer to records that already
        // exist.
        await repo.Insert(toInsert.AsReadOnlyArray());
        await repo.Update(toUpdate.AsReadOnlyArray());

        return clones.AsReadOnlyArray();
    }

    /// <summary>
    /// Inserts a range of root <see cref="Models.Notebook"/> instances into the
    /// database.
    /// </summary>
    public static async Task InsertRootNotebooks
    (
        this IRepositoryReadWriteContext repo,
        int index,
        Collections.IReadOnlyArray<Models.Notebook> notebooks
    )
    {
        foreach (var n in notebooks)
        {
            // Only root notebooks are accepted, meaning ParentId must be 0.
            Guard.AreEqual(n.ParentId, 0);
        }

        var source = repo.GetSource<Models.Notebook>();
        var range = new RecordRange
        {
            Filter = source.GetDefaultFilter(false),
            Order = source.GetDefaultOrder(),
        };

        var existing = await repo.Select<Models.Notebook>(range);
        // A throwaway list with no parent is used only to compute the new display orders of the
        // existing roots.
        var list = new ChildRecordList<Models.Notebook, Models.Notebook>(null!);
        list.SetItems(existing);

        // The rules match InsertChildren: a negative index appends, and other values are clamped.
        index = index < 0
            ? list.Count
            : index.Constrain(0, list.Count);

        list.InsertRange(index, notebooks);
        var reordered = list.ReassignDisplayOrder();

        //
        // Save all modifications
        //

        RecordList<Models.Notebook> toUpdate = [];
        toUpdate.AddRange(notebooks);
        toUpdate.AddRange(reordered);

        // Only the reordered existing roots are updated. The toUpdate list above is built but not
        // used.
        await repo.Insert(notebooks);
        await repo.Update(reordered);
    }

    /// <summary>
    /// Inserts a range of root <see cref="Models.Notebook"/> instances into the
    /// database at the end of the list.
    /// </summary>
    public static Task InsertRootNotebooks
    (
        this IRepositoryReadWriteContext repo,
        Collections.IReadOnlyArray<Models.Notebook> notebooks
    ) => repo.InsertRootNotebooks(-1, notebooks);

    /// <summary>
    /// Inserts a single root <see cref="Models.Notebook"/> instances into the
    /// database
    /// </summary>
    public static Task InsertRootNotebook
    (
        this IRepositoryReadWriteContext repo,
        Models.Notebook notebook
    ) => repo.InsertRootNotebooks(-1, notebook
        .AsReadOnlyArrayOf());

    /// <summary>
    /// Creates clone copies of the specified source <see
    /// cref="Models.Notebook"/>, including all child<see
    /// cref="Models.Notebook"/> records, and inserts them into the database.
    /// </summary>
    /// <returns>The inserted records</returns>
    public static async Task<Collections.IReadOnlyArray<Models.Notebook>> InsertClones
    (
        this IRepositoryReadWriteContext repo,
        Collections.IReadOnlyArray<Models.Notebook> notebooks,
        Models.Notebook? parentOfClones,
        int? atIndex,
        IExecutionStatus? status = null
    )
    {
        status ??= ExecutionStatus.None;

        //
        // Filter out any selected parents to prevent a circular relationship
        //

        var parentAncestors = parentOfClones?
            .FindRelations<Models.Notebook>(RelationScope.CurrentAndAncestors)
            ?? Collections.ReadOnlyArray<Models.Notebook>.Empty;

        // Drops any notebook that is the target parent or one of its ancestors, so a notebook is
        // never cloned into its own subtree.
        notebooks = notebooks.Where
        (
            n => !parentAncestors.ContainsEquivalent(n)
        )
        .ToReadOnly();

        //
        // Create clones of notebooks for insertion
        //

        var clones = notebooks.SelectToReadOnly
        (
            n => n.Clone(getDecorations: false)
        );

        //
        // We apply cloned notebooks to a new target so that none remain
        // selected in the UI
        //

        foreach (var clone in clones)
        {
            clone.IsTargetNotebook = false;
        }

        //
        // Insert orphans, relative to their clones if parents are hosted in
        // other cases
        //

        if (parentOfClones is not null)
        {
            //
            // Clear child count on clone so it never shows an incorrect expansion
            // toggle in the program tree
            //

            foreach (var clone in clones)
            {
                // The count is reset because cloned children are inserted later by the recursive
                // pass below.
                clone.ChildCount = 0;
            }

            int index = atIndex ?? parentOfClones.ChildCount;
            await repo.InsertChildren(parentOfClones, index, clones);
        }
        else
        {
            //
            // Remove any relationship to the host parent
            //

            foreach (var clone in clones)
            {
                // With no target parent, the clones become roots, which is required by the guard
                // in InsertRootNotebooks.
                clone.ParentId = 0;
                clone.Parent = null;
            }

            await repo.InsertRootNotebooks(atIndex ?? -1, clones);
        }

        //
        // Insert child notebooks of cloned parents by passing them as the
        // orphan list to the next clone operation. The parent of the child
        // notebooks will be the one just created.
        //

        var eachPercent = 1f / notebooks.Count;
        for (var i = 0; i < notebooks.Count; i++)
        {
            var notebook = notebooks[i];
            // Notebooks that require an attachment are not recursed into.
            if (!notebook.IsAttachmentRequired && notebook.ChildCount > 0)
            {
                await notebook.LoadChildren(repo);
                var children = notebook.Children.ReadOnly;

                // Recursion inserts each child clone at index 0 under its newly created parent
                // clone.
                await repo.InsertClones
                (
                    children,
                    clones[i],
                    0,
                    status!.ToRange(eachPercent)
                );
            }

            status!.SetPercentComplete(i + 1, notebooks.Count);
        }

        return clones;
    }

    /// <summary>
    /// For each <see cref="ICaseRecord"/> object in the specified collection,
    /// adds it as a child of the specified parent <see cref="Models.Notebook"/>
    /// </summary>
    /// <returns>The inserted records</returns>
    public static async Task<Collections.IReadOnlyArray<Models.Notebook>> InsertNotebooks
    (
        this IRepositoryReadWriteContext repo,
        Collections.IReadOnlyArray<ICaseRecord> content,
        Models.Notebook parent,
        int? atIndex = null,
        IExecutionStatus? status = null
    )
    {
        Guard.IsNotNull(parent);

        List<Models.Notebook> inserted = [];

        using var sus = parent.BeginNotifySuspensionScope(true);

        await parent.LoadChildren(repo);

        // A null atIndex appends. Other values are clamped into range.
        var insertIndex = (atIndex ?? parent.ChildCount)
            .Constrain(0, parent.ChildCount);

        foreach (var item in content)
        {
            //
            // Allow cancellation
            //

            status?.ThrowIfCancellationRequested();

            //
            // Create notebook from media
            //

            var attachment = item as IMediaRecord
                ?? (item as Models.Notebook)?.Attachment;

            if (attachment is not null)
            {
                //
                // Create media-only notebook as child of the specified parent
                //

                var notebook = parent.CreateChild();
                notebook.Attachment = attachment;
                notebook.Parent = parent;
                notebook.ParentId = parent.AutoId;
                await repo.Save(notebook);

                //
                // Append notebook to parent, taking its sort order into consideration
                //

                parent.Children.Insert(insertIndex, notebook);
                await repo.Save(parent);

                inserted.Add(notebook);
                insertIndex++;
            }

            //
            // Copy notebook as child of the specified parent
            //

            else if (item is Models.Notebook n and { Attachment: null })
            {
                //
                // InsertClones takes care of inserting correctly
                //

                var notebooks = await repo.InsertClones
                (
                    n.AsReadOnlyArrayOf(),
                    parent,
                    insertIndex
                );

                inserted.AddRange(notebooks);
                insertIndex += notebooks.Count;
            }

            // The index advances by the number of notebooks actually inserted for each item.
        }

        return inserted.AsReadOnlyArray();
    }
}
