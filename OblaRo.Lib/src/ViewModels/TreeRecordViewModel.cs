/*
 * Represents one node of a media tree bound to a case record, deciding which record supplies its
 * children, loading them lazily or as a prefetched batch ending in a placeholder, and keeping them
 * ordered with a cached comparison. Record events feed back into the node: changes refresh
 * sorting, highlighter and bound flags, while deletion or a changed parent removes the node from
 * its parent list. Drag-and-drop and paste work in two phases: hover-time checks pick an operation
 * and message, then the accept methods hold the case context, run inside a tree update token with
 * notifications suspended, and hand off to CopyRecords, ShiftRecords or ReparentRecords. Those
 * edit in-memory child lists, reassign display order and persist through a read-write repository
 * that is committed at the end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.MediaRegistration;

namespace OblaRo.ViewModels
{
  /// <summary>
  /// Registered per dependency, so each resolution of ITreeRecordViewModel yields a new node
  /// instance.
  /// </summary>
  [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ITreeRecordViewModel))]
  public class TreeRecordViewModel : TreeItemViewModel<TreeRecordViewModel, ICaseRecord>, ITreeRecordViewModel
  {
    /// <summary>
    /// Process-wide cache, shared by every node, mapping a record comparison to the node comparison
    /// that wraps it; repeated RefreshChildSorter calls for the same record comparison therefore
    /// hand back the same delegate instance instead of a new one.
    /// </summary>
    private static readonly ConcurrentDictionary<Comparison<ICaseRecord>, Comparison<ITreeRecordViewModel>> Comparers = new ConcurrentDictionary<Comparison<ICaseRecord>, Comparison<ITreeRecordViewModel>>();
    /// <summary>
    /// Turns an absolute native file path into a filesystem item; BindItem calls it only for native
    /// notebooks whose file exists.
    /// </summary>
    private readonly Func<string, IFilesystemItem> _filesystemItemFactory;

    protected IDataContext DataContext { get; }
    protected Transcripts.ITranscriptToolkit TranscriptToolkit { get; }
    protected IPdfToolkit PdfToolkit { get; }
    protected IMediaProvider MediaProvider { get; }
    private Comparison<ITreeRecordViewModel> _childSorter;
    private Highlighter _highlighter;
    /// <summary>
    /// Remembers the last non-negative Level seen, or the parent's level plus one set in
    /// BindParent; Level falls back to it when the base reports a negative level.
    /// </summary>
    private int? _levelOverride = default(int?);
    /// <summary>
    /// Null defers to base.IsExpandable; a value set through IsExpandableOverride replaces it.
    /// </summary>
    private bool? _isExpandableOverride;
    /// <summary>
    /// When false, GetChildItems never reads from the repository and returns only the children the
    /// record already holds.
    /// </summary>
    private bool _autoLoadChildren = true;

    /// <summary>
    /// Every dependency is stored as given; the tree contexts go to the base class.
    /// </summary>
    public TreeRecordViewModel(Func<string, IFilesystemItem> filesystemItemFactory, IMediaProvider mediaProvider,
                               Transcripts.ITranscriptToolkit transcriptToolkit, IPdfToolkit pdfToolkit,
                               IDataContext dataContext, IMediaTreeContext mediaTreeContext,
                               ITreeItemContext treeNodeContext)
        : base(mediaTreeContext, treeNodeContext)
    {
      _filesystemItemFactory = filesystemItemFactory;
      MediaProvider = mediaProvider;
      DataContext = dataContext;
      TranscriptToolkit = transcriptToolkit;
      PdfToolkit = pdfToolkit;
    }

    public override string ToString()
    {
      return Record.GetLabel(Item);
    }

    /// <summary>
    /// Rules run in order, so the three positive pairings win over the media check below: any
    /// Treatment pasted onto a Page, any Clip onto an AudiovisualSegment, or any Notebook into a
    /// notebook-rooted tree is accepted. Otherwise a media parent that is neither script nor scene
    /// rejects, and anything else is accepted only when this node has a child record at all.
    /// </summary>
    public bool CanAcceptPaste(int atChildIndex, IReadOnlyArray<ICaseRecord> items)
    {
      // An empty paste is never accepted.
      if (items.Count == 0) return false;
      var parent = GetParentForChildItems() as IParentRecord;
      if (items.Any(s => s is Treatment) && parent is Page)
        return true;
      if (items.Any(s => s is Clip) && parent is AudiovisualSegment)
        return true;
      if (items.Any(s => s is Notebook) && TreeContext.RootItemType == typeof(Notebook))
        return true;
      if (parent is IMediaRecord && !(parent is IScriptRecord) && !(parent is ISceneRecord))
        return false;
      return parent != null;
    }

    /// <summary>
    /// Returns the records created by CopyRecords, or an empty array when there is nothing to paste
    /// or the case context cannot be held.
    /// </summary>
    public async Task<IReadOnlyArray<ICaseRecord>> AcceptPaste(int atChildIndex, IReadOnlyArray<ICaseRecord> items)
    {
      if (items.Count == 0) return ReadOnlyArray<ICaseRecord>.Empty;
      // The held case context is released by the using block below, after the copy completes.
      if (!ViewModelContext.Case.TryHold(out var caseContext)) return ReadOnlyArray<ICaseRecord>.Empty;
      using (caseContext)
      {
        using (var token = TreeContext.UpdateOp.CreateToken(caseContext))
        {
          // Run supplies the execution status s, whose Message and progress CopyRecords updates
          // while the copy executes under the tree's update operation.
          return await token.Run(async s =>
          {
            var itemsParent = GetParentForChildItems() as IParentRecord;
            // The target record, when there is one, and every pasted record get a notification
            // suspension scope that stays open for the whole copy and closes when the using block
            // ends.
            var toSuspend = new List<INotify>();
            if (itemsParent != null) toSuspend.Add(itemsParent);
            toSuspend.AddRange(items);
            using (toSuspend.BeginNotifySuspensionScopeOnEach())
            {
              s.Message = "Copying items";
              return await CopyRecords(items, itemsParent, atChildIndex, caseContext, s);
            }
          });
        }
      }
    }

    /// <summary>
    /// Hover-time check. Filesystem paths are always accepted as a copy; a path set recognised as a
    /// transcript import gets DropPosition.None, otherwise the position comes from
    /// TryGetFilesystemPathDropParent, which is None when no notebook target is found. Record nodes
    /// are judged by TryGetRecordDragDropInfo; any other drag type is refused.
    /// </summary>
    public override bool TryGetDragDropInfo(DragDropInfo dragDrop)
    {
      var dragType = dragDrop.DragType;
      if (dragType == DragType.FilesystemPaths)
      {
        var paths = dragDrop.Dragging.ToReadOnlyWhereOfType<string>();
        bool isPathNativeTranscriptImport = PathHelper.HasValidTranscriptImportSource(paths);
        DropPosition position;
        // Only the adjusted position is used here; the parent and index are resolved again when
        // the drop is accepted.
        TryGetFilesystemPathDropParent(dragDrop, out position, out _, out _);
        dragDrop.Operation = DragDropOperation.Copy;
        dragDrop.DropPosition = isPathNativeTranscriptImport ? DropPosition.None : position;
        return true;
      }
      if (dragType == DragType.RecordTreeNodes)
      {
        return TryGetRecordDragDropInfo(dragDrop);
      }
      return false;
    }

    /// <summary>
    /// Performs a drop previously accepted by TryGetDragDropInfo. OperationCanceledException from
    /// any step is swallowed, so a cancelled drop ends quietly; other exceptions still propagate to
    /// the caller.
    /// </summary>
    public override async Task AcceptDrop(IDragDropInfo dragDrop)
    {
      try
      {
        if (!ViewModelContext.Case.TryHold(out var caseContext)) return;
        using (caseContext)
        {
          switch (dragDrop.DragType)
          {
            case DragType.FilesystemPaths:
              var paths = dragDrop.Dragging.ToReadOnlyWhereOfType<string>();
              var isDroppedIntoNotebook = TreeContext.RootItemType == typeof(Notebook);
              bool hasValidMediaRegistrationPath = caseContext.MediaRegistrar.HasValidMediaRegistrationPath(paths);
              bool hasValidTranscriptImportPath = PathHelper.HasValidTranscriptImportSource(paths);
              // Paths are acted on when the registrar recognises media among them, when they form
              // a transcript import source, or when the tree root type is Notebook; any other file
              // set only produces a notification.
              if (hasValidMediaRegistrationPath || hasValidTranscriptImportPath || isDroppedIntoNotebook)
              {
                // A media registration view that is already shown makes the drop a no-op rather
                // than starting another registration.
                if (await NavigationService.Find<IMediaRegistrationViewModel>(r => r.IsShown) != null) return;
                var args = new RegisterMediaParameter(paths);
                // When a notebook drop target resolves, the registration is pointed at that parent
                // node's notebook and insertion index; otherwise those arguments keep their
                // defaults.
                if (TryGetFilesystemPathDropParent(dragDrop, out var _, out var parentNode, out var atIndex))
                {
                  args.AddToDestinationNotebook = parentNode.Item as Notebook;
                  args.AddToDestinationAtIndex = atIndex;
                }
                // Notebooks are created by the registration exactly when the drop lands in a
                // notebook-rooted tree.
                args.CreateNotebooks = isDroppedIntoNotebook;
                await Commands.RegisterMedia.Execute(args);
              }
              else
                ViewModelContext.AppMessenger.Notify("Unrecognized file type.");
              break;
            case DragType.RecordTreeNodes:
              // Record drops run inside the same tree update operation used by paste, with the
              // held case context passed through to AcceptRecordsDrop.
              using (var token = TreeContext.UpdateOp.CreateToken(caseContext))
                await token.Run(s => AcceptRecordsDrop(dragDrop, caseContext, s));
              break;
          }
        }
      }
      catch (OperationCanceledException) { }
    }
    /// <summary>
    /// Resolves the node that would receive the drop, asks GetDragDropOperation for the operation,
    /// and stores its message only when it is not blank, so an earlier message is kept. Returns
    /// false when no drop parent is found or the operation is None.
    /// </summary>
    protected bool TryGetRecordDragDropInfo(DragDropInfo dragDrop)
    {
      TreeRecordViewModel droppedOnto;
      string message;
      if (!TryGetDropParent(dragDrop, out droppedOnto, out _))
        return false;
      dragDrop.Operation = GetDragDropOperation(dragDrop, droppedOnto, out message);
      if (!string.IsNullOrWhiteSpace(message))
        dragDrop.Message = message;
      return dragDrop.Operation != DragDropOperation.None;
    }

    /// <summary>
    /// Decides the operation for dragged record nodes over dropParent, checking in turn: a single
    /// shared source parent, the target record's child and attachment rules, notebook cycles, then
    /// reorder within the same parent node, move or copy onto the root or a container notebook, and
    /// finally attaching to new children of the target. Messages count items through Humanizer's
    /// ToQuantity, so 1 item gives "Move 1 item" and 3 give "Move 3 items". Anything not matched
    /// ends as None.
    /// </summary>
    protected DragDropOperation GetDragDropOperation(IDragDropInfo dragDrop, ITreeRecordViewModel dropParent, out string message)
    {
      message = null;
      var asRoot = dropParent as ITreeRecordRootViewModel;
      var canDropNativeContainerInRoot = Root?.IsDropAllowedInRoot ?? false;
      // Only TreeRecordViewModel nodes count as dragged; other dragged objects are ignored.
      var dragged = dragDrop.Dragging.ToReadOnlyWhereOfType<TreeRecordViewModel>();
      var dragParents = dragged.Select(d => d.Parent)
                               .Where(p => p != null)
                               .Distinct()
                               .ToReadOnly();

      ICaseRecord draggedItem = dragged.Select(d => d.Item).FirstOrDefault();

      // When nodes are dragged, their non-null parent nodes must reduce to exactly one; parents
      // spread over two nodes, or all null, yield None.
      if (dragged.Count > 0)
      {
        var dragParentCount = dragParents.Count;
        if (dragParentCount == 1) Guard.AreEqual(dragParentCount, 1, nameof(dragParentCount));
        else return DragDropOperation.None;
      }
      // Nothing dragged, or a root target that does not allow drops in the root, also yields None.
      if (dragParents.Count > 1 || dragged.Count == 0
                                || (asRoot != null && !canDropNativeContainerInRoot)) return DragDropOperation.None;

      // The record that would receive children under dropParent; null for targets such as links
      // and plain scenes that show no children (see GetParentForChildItemsInternal).
      var parentItem = GetParentForChildItemsInternal(dropParent.Item);
      var canReparentChildren = false;
      if (parentItem != null)
      {
        // Compares record parents, unlike the node-level same-parent check further down, so it
        // catches moves within one record parent even when the tree nodes differ.
        var isSameParent = dragged.Any(r => (r.Item as IChildRecord)?.Parent?.IsEquivalent(parentItem) == true);
        var canReorderChildren = parentItem.CanReorderChildren;
        // True only when every dragged item is a child record that the target accepts and that
        // accepts the target as its parent.
        var canReparentToChildren = dragged.All(r =>
                  r?.Item is IChildRecord asChild
               && parentItem.CanHaveChild(asChild)
               && asChild.CanHaveParent(parentItem));
        // True when every dragged item, through its attachment or itself, can be attached to a new
        // child of the target; the default GetAttachmentOrSelf form is tried for all items first,
        // then the form with true, and one form must fit all items.
        canReparentChildren = dragged.All(r =>
        {
          var item = r.Item?.GetAttachmentOrSelf();
          return item is IMediaRecord mRecord && parentItem.CanChildHaveAttachment(mRecord);
        });
        if (!canReparentChildren)
          canReparentChildren = dragged.All(r =>
          {
            var item = r.Item?.GetAttachmentOrSelf(true);
            return item is IMediaRecord mRecord && parentItem.CanChildHaveAttachment(mRecord);
          });
        // && binds tighter than ||: this rejects a move inside a record parent that forbids
        // reordering, and also any drag whose items can neither become children nor be attached to
        // new children.
        if (isSameParent && !canReorderChildren || (!canReparentToChildren && !canReparentChildren))
          return DragDropOperation.None;
      }
      else if (dragged.Any(n => (n.Item as Notebook) is { IsContainer: false }))
        return DragDropOperation.None; // trying to drag foreign items onto the root

      // canReparentNative holds when every dragged item is a container notebook;
      // canReparentFromRootToNative when every item is a notebook of any kind.
      var canReparentNative = dragged.All(r => (r.Item as Notebook) is { IsContainer: true });
      var canReparentFromRootToNative = dragged.All(r => r?.Item is Notebook);
      // Only container notebooks among the dragged items are checked against the target notebook
      // and its ancestors; a match means the target lies inside a dragged notebook.
      if (parentItem is Notebook asTargetNotebook && canReparentFromRootToNative)
      {
        var descendantNotebooks = dragged.Select(r => r.Item as Notebook)
                                         .Where(n => n?.IsContainer == true)
                                         .ToReadOnly()
                                         .DistinctByEquivalence();
        var existingAncestors = asTargetNotebook.FindRelations<Notebook>(RelationScope.CurrentAndAncestors);
        foreach (var descendantNotebook in descendantNotebooks)
          if (existingAncestors.ContainsEquivalent(descendantNotebook))
            return DragDropOperation.None; // can't drag a notebook into its descendants
      }
      // Here "same parent" is reference equality of tree nodes. Reordering needs a child record
      // and a parent record that allows reordering; with the copy modifier, an all-notebook drag
      // becomes a copy instead.
      if (dragParents.FirstOrDefault() == dropParent) // dragging position within its original parent (i.e. move/reorder)
      {
        bool canReorder = draggedItem is IChildRecord;
        if ((dropParent.Item is IParentRecord asChildParent && !asChildParent.CanReorderChildren) || !canReorder)
          return DragDropOperation.None;

        var op = DragDropOperation.None;
        if (canReparentFromRootToNative && dragDrop.IsCopyModifierActive)
        {
          op = DragDropOperation.Copy;
          message = $"Copy {"item".ToQuantity(dragged.Count)}";
        }
        else
        {
          op = DragDropOperation.Reorder;
          message = $"Reorder {"item".ToQuantity(dragged.Count)}";
        }
        return op;
      }
      // A drop parent without a record is the root: only container notebooks may go there, copied
      // with the modifier and moved otherwise.
      if (dropParent.Item == null)
      {
        if (!canReparentNative) return DragDropOperation.None;
        var op = DragDropOperation.None;
        if (dragDrop.IsCopyModifierActive)
        {
          op = DragDropOperation.Copy;
          message = $"Copy {"item".ToQuantity(dragged.Count)}";
        }
        else
        {
          op = DragDropOperation.Reparent;
          message = $"Move {"item".ToQuantity(dragged.Count)}";
        }
        return op;
      }
      // The notebook tests below look through an attachment to the record it attaches, or use the
      // target itself.
      var dropItem = dropParent.Item.GetAttachmentOrSelf();
      // All-notebook drags onto a notebook require a container target, then copy or move as in the
      // root case; a non-notebook target falls through to the attachment rule.
      if (canReparentFromRootToNative)
      {
        var asNative = dropItem as Notebook;
        if (asNative != null)
        {
          if (!asNative.IsContainer) return DragDropOperation.None;
          var op = DragDropOperation.None;
          if (dragDrop.IsCopyModifierActive)
          {
            op = DragDropOperation.Copy;
            message = $"Copy {"item".ToQuantity(dragged.Count)}";
          }
          else
          {
            op = DragDropOperation.Reparent;
            message = $"Move {"item".ToQuantity(dragged.Count)}";
          }
          return op;
        }
      }
      // Last resort: each dragged item is attached to a new child of the target, reported for
      // example as "Add 2 items to 'label'" with the target's label from Record.GetLabel.
      if (dropItem != null && canReparentChildren)
      {
        message = $"Add {"item".ToQuantity(dragged.Count)} to '{Record.GetLabel(dropItem)}'";
        return DragDropOperation.Copy;
      }
      return DragDropOperation.None;
    }

    /// <summary>
    /// Adds two refusals to the base rule: dropping a node whose record is equivalent to this
    /// node's record, and, when the dropped nodes share one parent node other than this node's
    /// parent, any ancestor of this node that TryCheckEquivalence judges equivalent to that parent.
    /// </summary>
    protected override bool CanAcceptDropInto(int dropAtIndex, IReadOnlyArray dropped)
    {
      var isBaseAllowed = base.CanAcceptDropInto(dropAtIndex, dropped);
      if (isBaseAllowed == false) return false;
      var droppedAsItems = dropped.ToReadOnlyWhereOfType<ITreeRecordViewModel>();
      var droppedMatchesTarget = droppedAsItems.Any(n => n.Item?.IsEquivalent(Item) == true);
      if (droppedMatchesTarget) return false;
      // Parents whose record is null, such as the root, are filtered out, so dragging from the
      // root skips the ancestor test.
      var parents = droppedAsItems.Select(a => a.Parent)
                                  .Distinct()
                                  .Where(a => a?.Item != null)
                                  .ToReadOnly();
      if (parents.Count == 1 && !ReferenceEquals(parents[0], Parent))
      {
        var droppedItemAncestors = this.FindAncestors<ITreeItemViewModel>();
        // The non-short-circuit & still evaluates TryCheckEquivalence; the match counts only when
        // the check succeeded and reported equivalence.
        bool matchesTreeAncestor = droppedItemAncestors.Any(a => EquivalenceExtensions.TryCheckEquivalence(a.Item, parents[0], out bool isEquivalent) & isEquivalent);
        if (matchesTreeAncestor)
          return false;
      }
      return true;
    }

    /// <summary>
    /// Executes a record drop: the drop parent and index are resolved again from dragDrop.Clone(),
    /// everything the change touches gets a notification suspension scope, unloaded target children
    /// are loaded, and the operation dispatches to CopyRecords, ShiftRecords or ReparentRecords.
    /// Sorting is switched off during the change and restored by RefreshChildSorter 500 ms after
    /// the scope closes.
    /// </summary>
    protected async Task AcceptRecordsDrop(IDragDropInfo dragDrop, ICaseContext caseContext, IExecutionStatus status)
    {
      if (!TryGetDropParent(dragDrop.Clone(), out var dropParent, out var dropIndex))
        return;
      var parentForTargetChildItems = GetParentForChildItemsInternal(dropParent.Item);
      var droppedNodes = dragDrop.Dragging.ToReadOnlyWhereOfType<ITreeRecordViewModel>();
      var droppedParents = droppedNodes.Select(d => d.Parent)
                                       .WhereNotNull()
                                       .Distinct()
                                       .ToReadOnly();
      var droppedParentItems = droppedNodes.Select(d => (d.Item as IChildRecord)?.Parent)
                                           .WhereNotNull()
                                           .ToReadOnly();
      var droppedItems = droppedNodes.Select(d => d.Item)
                                     .WhereNotNull()
                                     .Distinct()
                                     .ToReadOnly();
      // The target node's current child records, included so their notifications are also held
      // while display orders change.
      var dropTargetSiblings = dropParent.Children.ReadOnly
                                                  .Select(d => d.Item)
                                                  .WhereNotNull()
                                                  .Distinct()
                                                  .ToReadOnly();
      // Suspension covers the dragged records, target siblings, the old parent nodes and their
      // records, this node, the target's child record and the target's child nodes.
      var altered = new List<INotify>();
      altered.AddRange(droppedItems);
      altered.AddRange(dropTargetSiblings);
      altered.AddRange(droppedParents);
      altered.AddRange(droppedParentItems);
      altered.Add(this);
      if (parentForTargetChildItems != null)
        altered.Add(parentForTargetChildItems);
      altered.AddRange(dropParent.Children.ReadOnly);
      // Clearing ChildSorter also clears Children.Sorter once the list exists, so the list is not
      // resorted while items move.
      ChildSorter = null;
      using (altered.BeginNotifySuspensionScopeOnEach())
      {
        // Loading first makes the drop index and the display order reassignment apply to the full
        // child list rather than a partial one.
        if (parentForTargetChildItems?.HasLoadedChildren == false)
          await parentForTargetChildItems.LoadChildren(caseContext.Repository);
        switch (dragDrop.Operation)
        {
          case DragDropOperation.Copy:
            status.Message = "Copying items";
            await CopyRecords(droppedItems, parentForTargetChildItems, dropIndex, caseContext, status);
            break;
          case DragDropOperation.Reorder:
            status.Message = "Reordering items";
            await ShiftRecords(droppedNodes, dropIndex, caseContext, status);
            break;
          case DragDropOperation.Reparent:
          case DragDropOperation.Link:
            status.Message = "Moving items";
            await ReparentRecords(droppedNodes, dropParent, dropIndex, caseContext, status);
            break;
          // None returns before the delay and sorter refresh below.
          case DragDropOperation.None:
          default:
            return;
        }
      }
      await Task.Delay(500);
      RefreshChildSorter();
    }

    /// <summary>
    /// Resolves where dropped filesystem paths go. Dropping on a container notebook with the OnItem
    /// flag appends inside it at its ChildCount. Dropping on any notebook while a folder is dragged
    /// inserts beside it in its parent node at DroppedAtIndex, plus one when the AfterItem flag is
    /// set. Dropping on a record whose parent is a notebook does the same but clears OnItem from
    /// position. Anything else sets position to None and returns false. Example: a folder dropped
    /// after the item at index 2 gives insertAtIndex 3.
    /// </summary>
    protected bool TryGetFilesystemPathDropParent(IDragDropInfo dragDrop, out DropPosition position, out TreeRecordViewModel dropParent, out int insertAtIndex)
    {
      dropParent = null;
      insertAtIndex = 0;
      position = dragDrop.DropPosition;
      var dropNode = dragDrop.DroppedOnto as TreeRecordViewModel;
      var dropItem = dropNode?.Item;
      var dropNotebook = dropItem?.GetAttachmentOrSelf() as Notebook;
      if (dropNotebook != null)
      {
        if (dragDrop.DropPosition.HasFlag(DropPosition.OnItem) && dropNotebook.IsContainer)
        {
          position = DropPosition.OnItem;
          dropParent = dropNode;
          insertAtIndex = dropNotebook.ChildCount;
          return true;
        }
        if (dragDrop.Dragging.ToReadOnlyWhereOfType<string>().Any(p => OblaRoContext.FileManager.IsFolder(p)))
        {
          dropParent = dropNode?.Parent;
          insertAtIndex = dragDrop.DroppedAtIndex;
          if (dragDrop.DropPosition.HasFlag(DropPosition.AfterItem))
            insertAtIndex += 1;
          return true;
        }
      }
      if (dropItem is IChildRecord { Parent: Notebook })
      {
        position = position & ~DropPosition.OnItem;
        dropParent = dropNode?.Parent;
        insertAtIndex = dragDrop.DroppedAtIndex;
        // Here the position must equal AfterItem exactly for the index to move one past the
        // target, whereas the folder case tests the flag.
        if (dragDrop.DropPosition == DropPosition.AfterItem)
          insertAtIndex += 1;
        return true;
      }
      position = DropPosition.None;
      return false;
    }

    /// <summary>
    /// The limit comes from the attachment (true form) or the record; a missing limit or a
    /// HighlighterId of zero or less clears the highlighter, and an id with no matching toolkit
    /// highlighter also leaves it null.
    /// </summary>
    public void RefreshHighlighter()
    {
      var limit = (Item?.GetAttachmentOrSelf(true) as IHasLimit)?.Limit;
      if (limit == null || limit.HighlighterId <= 0)
      {
        Highlighter = null;
        return;
      }
      Highlighter = TranscriptToolkit.Highlighters.FirstOrDefault(h => h.Id == limit.HighlighterId);
    }

    /// <summary>
    /// For the specified <paramref name="record"/>, expand all ancestor nodes in the tree and return a node corresponding to the specified
    /// <paramref name="record"/>.
    /// </summary>
    public async Task<ITreeRecordViewModel> ExpandToRecord(ICaseRecord record, CancellationToken token = default)
    {
      Guard.IsNotNull(record, nameof(record));
      token.ThrowIfCancellationRequested();
      // The loop below reverses this list and walks from its last element, the outermost ancestor,
      // toward the record.
      var recordAndAncestors = record.FindRelations<ICaseRecord>(RelationScope.CurrentAndAncestors);
      var rootAncestor = recordAndAncestors.LastOrDefault();
      if (rootAncestor == null) return null;
      token.ThrowIfCancellationRequested();
      // Expand all current node ancestors
      var ancestorNodes = this.FindAncestors<TreeRecordViewModel>();
      foreach (var ancestorNode in ancestorNodes)
      {
        token.ThrowIfCancellationRequested();
        ancestorNode.IsExpanded = true;
      }
      // Loop over the record's ancestors, descending one level at a time, matching the child items
      // for each level to the corresponding record's ancestors.
      var currentNode = this;
      var currentItem = Item.GetAttachmentOrSelf();
      // Example: for record R under A under root Q, starting at Q's node: Q matches itself, then A
      // is found among Q's children and becomes current, then R is found among A's children and
      // returned.
      foreach (var nextItem in recordAndAncestors.Reverse())
      {
        token.ThrowIfCancellationRequested();
        currentItem = currentNode.Item.GetAttachmentOrSelf();
        // Bail if the current node is the target record
        if (currentItem?.IsEquivalent(record) == true)
          return currentNode;
        // Ensure the node has loaded children, then check those children for the corresponding record
        await currentNode.SyncChildNodes(rebuild: false, autoExpand: true);
        var matchingChildNode = currentNode.Children
                                .Where(n => n.Item.GetAttachmentOrSelf().IsEquivalent(record) || n.Item.IsEquivalent(record))
                                .OfType<TreeRecordViewModel>()
                                .FirstOrDefault();
        if (matchingChildNode != null)
          return matchingChildNode;

        // When the current node is not yet nextItem, the walk steps into the child representing
        // nextItem, matched by record or by attachment.
        if (currentItem?.IsEquivalent(nextItem) != true)
        {
          var matchingAncestorNode = currentNode.Children
                                                .Where(n => n.Item.GetAttachmentOrSelf().IsEquivalent(nextItem) || n.Item.IsEquivalent(nextItem))
                                                .OfType<TreeRecordViewModel>()
                                                .FirstOrDefault();
          if (matchingAncestorNode != null)
            currentNode = matchingAncestorNode;
          else
          {
            // A current node that is itself on the chain, lower than nextItem, stays put while the
            // walk moves on to a lower ancestor; a node whose children share nothing with the
            // chain ends the search.
            if (recordAndAncestors.ContainsEquivalent(currentItem))
              continue;
            if (!currentNode.Children
                            .Where(n => recordAndAncestors.ContainsEquivalent(n.Item.GetAttachmentOrSelf())
                                     || recordAndAncestors.ContainsEquivalent(n.Item))
                            .Any())
              break;
          }
        }
      }
      // Reaching here means the record was not found below this node.
      return null;
    }
    /// <summary>
    /// Refreshes this node's children from its child record, keeping the selection captured at the
    /// start. An unloaded Document whose ChildCount exceeds the configured initial batch first gets
    /// a prefetched batch plus placeholder; the full set from GetChildItems then replaces it and is
    /// sorted by the current ChildSorter. The page count is checked first when automatic document
    /// updates are enabled.
    /// </summary>
    protected override async Task Reload(IExecutionStatus status)
    {
      var parentForChildItems = GetParentForChildItemsInternal(Item);
      if (parentForChildItems == null) return;
      if (!ViewModelContext.Case.TryHold(out var caseContext)) return;
      using (caseContext)
      {
        var selected = Children.SelectedDescendants.SelectToReadOnlyWhereNotNull(d => d.Item);
        if (parentForChildItems is Document document && !document.HasLoadedChildren)
        {
          var docNodes = ReadOnlyArray<ICaseRecord>.Empty;
          if (OblaRoContext.AppSettings.MediaRegistration.AutoUpdateDocuments)
            await PdfToolkit.CheckPageCount(document);
          int childBatchSize = OblaRoContext.AppSettings.MediaBar.MediaTreeNodeInitialBatchSize;
          if (parentForChildItems.ChildCount > childBatchSize)
          {
            docNodes = await Prefetch(parentForChildItems, childBatchSize, caseContext, status);
            Children.SetItems(docNodes, status);
          }
        }
        var childrenTask = GetChildItems(status);
        // If cancellation was requested after GetChildItems started, the task is left to finish
        // with faults logged, and the children are not applied.
        if (status.CancellationToken.IsCancellationRequested)
        {
          childrenTask.HandleFaulted(LogAspect.Tasks_BackgroundOperation);
          return;
        }
        var children = await childrenTask;
        Children.SetItems(children, status);
        var sorter = ChildSorter;
        if (sorter != null)
          Children.Sort(sorter);
        Children.SetItemSelection(selected);
      }
    }

    /// <summary>
    /// Reads up to maxCount children through a RecordRange, points each at childItemsParent and
    /// appends a PlaceholderRecord holding the remaining count. Example: ChildCount 500, maxCount
    /// 100 and 100 records read give an array of 101 and a placeholder of 500 - 101 = 399. The read
    /// must return at most maxCount records, since the array holds only fetchLimit - 1 children.
    /// </summary>
    private async Task<IReadOnlyArray<ICaseRecord>> Prefetch(IParentRecord childItemsParent, int maxCount, ICaseContext caseContext, IExecutionStatus status)
    {
      Guard.IsNotNull(childItemsParent, nameof(childItemsParent));
      var range = new RecordRange(maxCount);
      var children = await caseContext.Repository.Read(r => r.SelectChildren(childItemsParent, range, status));
      var fetchLimit = Math.Min(children.Count, maxCount) + 1; // plus one for a placeholder
      var items = new ICaseRecord[fetchLimit];
      var count = 0;
      foreach (var child in children.Cast<IChildRecord>())
      {
        child.Parent = childItemsParent;
        items[count++] = child;
      }
      items[fetchLimit - 1] = new PlaceholderRecord(childItemsParent.ChildCount - fetchLimit, DataContext);
      return items.AsReadOnlyArray();
    }

    /// <summary>
    /// Returns the children already held when there is no child record, when they are loaded, or
    /// when AutoLoadChildren is off. Otherwise the repository is read unless the list already holds
    /// ChildCount non-null entries; an unavailable case context yields an empty array.
    /// </summary>
    protected override async Task<IReadOnlyArray<ICaseRecord>> GetChildItems(IExecutionStatus status)
    {
      var childParent = GetParentForChildItemsInternal(Item);
      if (childParent == null || childParent.HasLoadedChildren || !AutoLoadChildren)
        return childParent?.Children.ToReadOnly<ICaseRecord>() ?? ReadOnlyArray<ICaseRecord>.Empty;
      var childrenPresent = childParent.ChildCount == childParent.Children.Count
                            && childParent.Children.ReadOnly.All(c => c != null);
      if (!childrenPresent)
      {
        if (!ViewModelContext.Case.TryHold(out var caseContext)) return ReadOnlyArray<ICaseRecord>.Empty;
        using (caseContext)
        {
          await childParent.LoadChildren(caseContext.Repository);
        }
      }

      return childParent.Children.ToReadOnly<ICaseRecord>();
    }

    protected override IParent GetParentForChildItems(ICaseRecord item)
    {
      return GetParentForChildItemsInternal(item);
    }

    /// <summary>
    /// Every subscription added here has a matching removal in UnbindItem, so both must change
    /// together. Native notebooks get NativeItem only when their file exists on disk. A media child
    /// that is not admittable itself listens to its admittable parent's Changed event, refreshing
    /// the admission properties through HandleItemPropertyChanged. Label-setting and highlighter
    /// changes are also subscribed per bound item.
    /// </summary>
    protected override void BindItem(ICaseRecord item)
    {
      base.BindItem(item);
      if (item is Notebook native && native.IsNative)
      {
        var nativeFilePath = native.GetAbsoluteNativeFilePath();
        if (ViewModelContext.FileManager.IsFile(nativeFilePath))
          NativeItem = _filesystemItemFactory(nativeFilePath);
      }
      item.Changed += HandleItemChanged;
      item.Deleted += HandleItemDeleted;
      item.AssociatedChanged += HandleItemChanged;
      item.AssociatedDeleted += HandleItemDeleted;
      if (item is IMediaRecord mItem)
        mItem.BarcodeChanged += HandleItemChanged;
      var mediaChild = item.GetAttachmentOrSelf(true) as IChildMediaRecord;
      if (mediaChild is { Parent: IAdmittableRecord mediaParentNotAdmittable } && !(mediaChild is IAdmittableRecord))
        mediaParentNotAdmittable.Changed += HandleItemPropertyChanged;
      TreeContext.Settings.LabelChanged += HandleTreeLabelSettingsChanged;
      TranscriptToolkit.HighlightersChanged += TranscriptToolkit_HighlightersChanged;
    }

    /// <summary>
    /// Removes the handlers BindItem added, finding the media child's admittable parent from the
    /// item in the same way.
    /// </summary>
    protected override void UnbindItem(ICaseRecord item)
    {
      base.UnbindItem(item);
      item.Deleted -= HandleItemDeleted;
      item.Changed -= HandleItemChanged;
      item.AssociatedChanged -= HandleItemChanged;
      item.AssociatedDeleted -= HandleItemDeleted;
      if (item is IMediaRecord mItem)
        mItem.BarcodeChanged -= HandleItemChanged;
      var mediaChild = item.GetAttachmentOrSelf(true) as IChildMediaRecord;
      if (mediaChild is { Parent: IAdmittableRecord mediaParentNotAdmittable } && !(mediaChild is IAdmittableRecord))
        mediaParentNotAdmittable.Changed -= HandleItemPropertyChanged;
      TreeContext.Settings.LabelChanged -= HandleTreeLabelSettingsChanged;
      TranscriptToolkit.HighlightersChanged -= TranscriptToolkit_HighlightersChanged;
    }

    /// <summary>
    /// Records the parent's level plus one whenever that level is known, as a fallback for Level.
    /// </summary>
    protected override void BindParent(TreeRecordViewModel parent)
    {
      base.BindParent(parent);
      var parentLevel = parent.Level;
      if (parentLevel >= 0) _levelOverride = parentLevel + 1;
    }

    /// <summary>
    /// Builds the comparison for this node's children and stores it in ChildSorter; the child list
    /// receives it only once created.
    /// </summary>
    protected void RefreshChildSorter()
    {
      var comparison = CreateChildComparison();
      ChildSorter = comparison;
      if (IsChildListCreated)
        Children.Sorter = comparison;
    }

    /// <summary>
    /// InitializeChildList requires this TreeRecordList type.
    /// </summary>
    protected override ITreeItemViewModelList CreateChildList()
    {
      return new TreeRecordList(this);
    }
    /// <summary>
    /// The sorter is computed and assigned before base initialization, so the list has its
    /// comparison from the start.
    /// </summary>
    protected override void InitializeChildList(ITreeItemViewModelList childList)
    {
      RefreshChildSorter();
      Guard.IsOfType<TreeRecordList>(childList, nameof(childList));
      ((TreeRecordList)childList).Sorter = ChildSorter;
      base.InitializeChildList(childList);
    }

    /// <summary>
    /// Children of a record parent sort by display order ascending. Without one, the tree root type
    /// decides: IL1Media roots use the configured L1 sort field, passing the negation of
    /// IsL1SortAscending as the second argument, IChildRecord roots use display order, and any
    /// other type logs a warning and falls back to primary key order. Each result goes through the
    /// shared comparer cache.
    /// </summary>
    protected virtual Comparison<ITreeRecordViewModel> CreateChildComparison()
    {
      if (GetParentForChildItems() is IParentRecord)
        return CreateRecordItemComparer(RecordComparison.CompareDisplayOrderAscending);
      if (typeof(IL1Media).IsAssignableFrom(TreeContext.RootItemType))
        return CreateRecordItemComparer(RecordComparison.GetComparison(TreeContext.Settings.L1SortField, !TreeContext.Settings.IsL1SortAscending));
      if (typeof(IChildRecord).IsAssignableFrom(TreeContext.RootItemType))
        return CreateRecordItemComparer(RecordComparison.CompareDisplayOrderAscending);
      Log.Warning($"Unable to determine which item comparer to use for {TreeContext.RootItemType.Name}", LogAspect.MediaTree_Options);
      return CreateRecordItemComparer(RecordComparison.ComparePrimaryKey);
    }

    /// <summary>
    /// Runs on each change of the bound record. HasAdmittedExhibits is only ever set to true here.
    /// When the record's parent no longer matches the parent node's child record, the node is
    /// removed from its parent list on a background task and the rest, including base.OnItemChanged
    /// and the property notifications, is skipped. Otherwise the parent list is resorted when this
    /// record's display order falls outside its neighbours'.
    /// </summary>
    protected override void OnItemChanged()
    {
      RefreshChildSorter();
      RefreshHighlighter();
      if (IsAdmitted)
        Globals.HasAdmittedExhibits = true;
      if (Item is IChildRecord childItem)
      {
        var parentNode = Parent;
        var nodeParent = parentNode?.GetParentForChildItems();
        var siblings = parentNode?.Children.ReadOnly ?? ReadOnlyArray<ITreeRecordViewModel>.Empty;
        var itemParent = childItem.Parent;
        // Two nulls count as unchanged, exactly one null as changed, otherwise record equivalence
        // decides.
        var isParentChanged = itemParent == null || nodeParent == null
                              ? itemParent != nodeParent
                              : !itemParent.IsEquivalent(nodeParent);
        if (isParentChanged)
        {
          var items = Item.AsReadOnlyArrayOfWhereNotNull();
          var children = parentNode?.Children;
          if (items.Count > 0 && children != null)
            Task.Run(() => children.TryRemoveItems(items));
          return;
        }
        var index = siblings.IndexOf(this);
        if (index >= 0)
        {
          var displayOrder = childItem.DisplayOrder;
          // The first and last nodes compare against int.MinValue and int.MaxValue. Example:
          // neighbours at 10 and 30 with this record moved to 35 trigger a resort. A neighbour
          // that is not a child record gives null, and comparisons with null are false, so no
          // resort follows.
          int? previousOrder = index > 0 ? (parentNode.Children[index - 1].Item as IChildRecord)?.DisplayOrder : int.MinValue;
          int? nextOrder = index < siblings.Count - 1 ? (parentNode.Children[index + 1].Item as IChildRecord)?.DisplayOrder : int.MaxValue;
          if (displayOrder < previousOrder || displayOrder > nextOrder)
          {
            var sorter = parentNode?.Children.Sorter;
            if (sorter != null)
              parentNode.Children.Sort(sorter);
          }
        }
      }
      base.OnItemChanged();
      // Placeholder nodes are marked inactive.
      IsActive = !(Item is PlaceholderRecord);
      OnItemPropertyChanged();
    }

    /// <summary>
    /// Raises change notifications for each property computed from Item; a new Item-based bound
    /// property needs a line here to refresh on record changes.
    /// </summary>
    protected void OnItemPropertyChanged()
    {
      OnPropertyChanged(nameof(IsSeparator));
      OnPropertyChanged(nameof(IsSeparatorDouble));
      OnPropertyChanged(nameof(HasTags));
      OnPropertyChanged(nameof(IsNotebook));
      OnPropertyChanged(nameof(IsTargetNotebook));
      OnPropertyChanged(nameof(IsExpandable));
      OnPropertyChanged(nameof(IsAdmitted));
      OnPropertyChanged(nameof(IsAdmittedByParentOnly));
      OnPropertyChanged(nameof(IsAdmittable));
      OnPropertyChanged(nameof(IsAdmittableByParentOnly));
      OnPropertyChanged(nameof(AdmittedOnLocal));
      OnPropertyChanged(nameof(AdmittedOnLocalFriendly));
      OnPropertyChanged(nameof(Item));
    }

    /// <summary>
    /// Expandability is re-evaluated first. When the record's ChildCount still matches the node
    /// count and nothing was added or removed, a pure index change only resorts with ChildSorter;
    /// any other change rebuilds the child nodes with rebuild true and autoExpand false.
    /// </summary>
    protected override async Task OnItemChildCollectionChanged(ICollectionChanges changes)
    {
      OnExpandableChanged();
      await base.OnItemChildCollectionChanged(changes);
      var isChildCountMismatched = GetParentForChildItems()?.ChildCount != Children.Count;
      var hasAddedOrRemoved = changes.Added.Count > 0 || changes.Removed.Count > 0;
      if (!isChildCountMismatched && !hasAddedOrRemoved)
      {
        if (changes.IndexChanged.Count > 0)
        {
          var sorter = ChildSorter;
          if (sorter != null)
            Children.Sort(sorter);
        }
        return;
      }
      await SyncChildNodes(true, false);
    }

    /// <summary>
    /// The view lifecycle overrides are sealed and only forward to the base, so subclasses cannot
    /// change them.
    /// </summary>
    protected sealed override void OnViewAppeared()
    {
      base.OnViewAppeared();
    }

    protected sealed override void OnViewAppearing()
    {
      base.OnViewAppearing();
    }

    protected sealed override void OnViewDisappeared()
    {
      base.OnViewDisappeared();
    }

    protected sealed override void OnViewDisappearing()
    {
      base.OnViewDisappearing();
    }

    /// <summary>
    /// Reorders nodes within their single parent. Removal happens before insertion, so toIndex
    /// refers to the list without the moved items: with [A, B, C, D], moving A to 2 gives [B, C, A,
    /// D]. Root notebooks, which have no parent record, are reordered in a detached
    /// ChildRecordList; otherwise the parent record's list is edited under its suspension scope and
    /// lock. Display orders are reassigned and every changed record, plus the parent, is updated
    /// and committed.
    /// </summary>
    private static async Task ShiftRecords(IReadOnlyArray<ITreeRecordViewModel> nodes, int toIndex, ICaseContext caseContext, IExecutionStatus status)
    {
      var parentNode = nodes.FirstOrDefault()?.Parent as TreeRecordViewModel;
      var singleParent = (nodes.FirstOrDefault()?.Item as IChildRecord)?.Parent;
      if (nodes.Count == 0)
        return;
      var toUpdate = new List<ICaseRecord>();
      if (singleParent == null)
      {
        var root = parentNode as ITreeRecordRootViewModel;
        Guard.IsNotNull(root, nameof(root));
        Guard.IsOfType<Notebook>(nodes.FirstOrDefault()?.Item, "firstItem");
        var selectedNotebooks = new ChildRecordList<Notebook, Notebook>(null);
        var children = root.Children.ReadOnly.SelectToReadOnly(c => (Notebook)c.Item);
        var selectedOnly = nodes.SelectToReadOnly(n => (Notebook)n.Item);
        selectedNotebooks.SetItems(children);
        selectedNotebooks.RemoveRange(selectedOnly);
        selectedNotebooks.InsertRange(toIndex, selectedOnly);
        var reordered = selectedNotebooks.ReassignDisplayOrder();
        toUpdate.AddRange(reordered);
      }
      else
      {
        using (singleParent.Children.BeginNotifySuspensionScope())
        using (TimedLocker.Lock(singleParent.Children.SyncRoot, true))
        {
          var selectedChildren = nodes.SelectToReadOnly(n =>(IChildRecord) n.Item);
          singleParent.Children.RemoveRange(selectedChildren);
          singleParent.Children.InsertRange(toIndex, selectedChildren);
          var reordered = singleParent.Children.ReassignDisplayOrder();
          toUpdate.AddRange(reordered);
          toUpdate.Add(singleParent);
        }
      }
      status.Message = "Saving changes...";
      using (var repo = await caseContext.Repository.OpenReadWrite())
      {
        await repo.Update(toUpdate.AsReadOnlyArray());
        await repo.CommitChanges();
      }
    }

    /// <summary>
    /// Moves nodes from their one old parent node, which must not be the target, to target at
    /// toIndex. The old record parent loses them and gets new display orders; a target without a
    /// child record is the root, where the items get ParentPrimaryKey 0 and the root notebooks are
    /// ordered in a detached list. All touched records are updated and committed in one repository
    /// session.
    /// </summary>
    private static async Task ReparentRecords(IReadOnlyArray<ITreeRecordViewModel> sources, ITreeRecordViewModel target, int toIndex, ICaseContext caseContext, IExecutionStatus status)
    {
      var oldParentNodes = sources.SelectDistinctToArray(s => s.Parent);
      Guard.AreEqual(oldParentNodes.Length, 1, "parent count");
      var oldParent = oldParentNodes[0];
      Guard.IsNotNull(oldParent, nameof(oldParent));
      Guard.IsFalse(ReferenceEquals(oldParent, target), "isParent");
      var toUpdate = new List<ICaseRecord>();
      using (target.Root.Children.BeginNotifySuspensionScope())
      {
        var targetParentRecord = GetParentForChildItemsInternal(target.Item);
        var sourcesAsChildren = sources.SelectToReadOnly(s => (IChildRecord)s.Item);
        toUpdate.AddRange(sourcesAsChildren);
        var sourceParentRecord = GetParentForChildItemsInternal(oldParent?.Item);
        if (sourceParentRecord != null)
        {
          toUpdate.Add(sourceParentRecord);
          sourceParentRecord.Children.RemoveRange(sourcesAsChildren);
          if (targetParentRecord == null)
            foreach (var s in sourcesAsChildren.OfType<IChildRecord>())
              s.ParentPrimaryKey = 0;
          var reordered = sourceParentRecord.Children.ReassignDisplayOrder();
          toUpdate.AddRange(reordered);
        }

        if (targetParentRecord != null)
        {
          toUpdate.Add(targetParentRecord);
          using (targetParentRecord.Children.BeginNotifySuspensionScope())
          using (TimedLocker.Lock(target.Children.SyncRoot, false))
          {
            // Constrain bounds the index by 0 and the child count, so an index past the end
            // appends: 9 with 4 children becomes 4.
            toIndex = toIndex.Constrain(0, targetParentRecord.Children.Count);
            targetParentRecord.Children.InsertRange(toIndex, sourcesAsChildren);
          }
          var reordered = targetParentRecord.Children.ReassignDisplayOrder();
          toUpdate.AddRange(reordered);
        }
        else
        {
          var root = target as ITreeRecordRootViewModel;
          Guard.IsNotNull(root, nameof(root));
          Guard.IsOfType<Notebook>(sources.FirstOrDefault()?.Item, "firstItem");
          var selectedNotebooks = new ChildRecordList<Notebook, Notebook>(null);
          var children = root.Children.ReadOnly.SelectToReadOnly(c => (Notebook)c.Item);
          var selectedOnly = sources.SelectToReadOnly(n => (Notebook)n.Item);
          selectedNotebooks.SetItems(children);
          selectedNotebooks.InsertRange(toIndex, selectedOnly);
          var reordered = selectedNotebooks.ReassignDisplayOrder();
          toUpdate.AddRange(reordered);
        }
      }
      status.Message = "Saving changes...";
      using (var repo = await caseContext.Repository.OpenReadWrite())
      {
        await repo.Update(toUpdate.AsReadOnlyArray());
        await repo.CommitChanges();
      }
    }

    /// <summary>
    /// Copies sources under target at toIndex and returns the new child records; at least one
    /// source is required. Notebook copies in a notebook-rooted tree are cloned by the repository
    /// directly. Otherwise each source becomes the attachment of a new child, is copied as a new
    /// child, goes through the registrar as an annotation, or, script to script, has its scenes
    /// copied one by one. New clones are inserted, source ids filled in, children inserted at
    /// toIndex and display orders reassigned before one commit.
    /// </summary>
    private async Task<IReadOnlyArray<ICaseRecord>> CopyRecords(IReadOnlyArray<ICaseRecord> sources, IParentRecord target, int toIndex, ICaseContext caseContext, IExecutionStatus status)
    {
      Guard.IsCountBetween(1, int.MaxValue, sources, nameof(sources));
      using (var repo = await caseContext.Repository.OpenReadWrite(status.CancellationToken))
      {
        if (sources.Any(s => s is Notebook) && TreeContext.RootItemType == typeof(Notebook))
        {
          var sourcesAsNotebooks = ((IReadOnlyArray)sources).ToReadOnly<Notebook>();
          var targetAsNotebook = target as Notebook;
          var clones = await repo.InsertClones(sourcesAsNotebooks, targetAsNotebook, toIndex, status);
          await repo.CommitChanges();
          return clones;
        }
        // Without a target record nothing else can be copied, and the repository session closes
        // without a commit.
        if (target == null) return ReadOnlyArray<ICaseRecord>.Empty;
        status.SetPercentComplete(0.1f);
        await target.LoadChildren(repo);
        // For a script target, each source whose attachment is IL1Media is replaced by that
        // media's children, so its contents rather than itself are copied.
        if (target.GetAttachmentOrSelf(true) is IScriptRecord)
        {
          var newSources = new List<ICaseRecord>(sources.Count);
          foreach (var src in sources)
          {
            var attachment = src.GetAttachmentOrSelf(true);
            if (attachment is IL1Media scriptChild)
            {
              await scriptChild.LoadChildren(repo);
              newSources.AddRange(scriptChild.Children.ToReadOnly<ICaseRecord>());
            }
            else
              newSources.Add(src);
          }
          sources = newSources.AsReadOnlyArray();
        }
        status.SetPercentComplete(0.25f);
        var toUpdate = new List<IRecord>();
        var toInsert = new List<IRecord>();
        // Per-source progress is reported through a sub-range of the overall status.
        var childStatus = status.ToRange(0.5f);
        var children = new List<IChildRecord>();
        var current = 0;
        foreach (var src in sources)
        {
          childStatus.SetPercentComplete(current, sources.Count);
          current++;
          // Candidates are tried in order: the source itself, its attachment in the true form,
          // then in the default form; the first media record the target accepts as a child
          // attachment wins.
          IMediaRecord childAttachmentCandidate = default;

          // Determine if the source should be used as an attachment to a new child item
          if (src is IMediaRecord asMedia && target.CanChildHaveAttachment(asMedia))
            childAttachmentCandidate = asMedia;
          else
          {
            var attachmentAsChild = src.GetAttachmentOrSelf(true) as IMediaRecord;
            if (attachmentAsChild != null && target.CanChildHaveAttachment(attachmentAsChild))
              childAttachmentCandidate = attachmentAsChild;
            else
            {
              var attachmentAsMedia = src.GetAttachmentOrSelf() as IMediaRecord;
              if (attachmentAsMedia != null && target.CanChildHaveAttachment(attachmentAsMedia))
                childAttachmentCandidate = attachmentAsMedia;
            }
          }

          if (childAttachmentCandidate != null)
          {
            // Each new child takes scene defaults when it is a scene and the target's AdmittedOn
            // when both are admittable, the same preparation used by the other copy paths below.
            var child = target.CreateChild();
            if (child is ISceneRecord sceneChild)
              sceneChild.SetDefaults(OblaRoContext.AppSettings);
            if (child is IAdmittableRecord admittableChild && target is IAdmittableRecord admittableTgt)
              admittableChild.AdmittedOn = admittableTgt.AdmittedOn;
            child.Parent = target;
            var childWithAttachment = child as IRecordWithAttachment;
            Guard.IsNotNull(childWithAttachment, nameof(childWithAttachment));
            // Scene-to-script copies carry the scene's attributes and wait time; an attachment
            // owned by the source scene is deep-cloned with its limit and children, while a shared
            // one is reused as is.
            if (src is ISceneRecord srcScene && target is IScriptRecord)
            {
              var newChildAsScene = childWithAttachment as ISceneRecord;
              Guard.IsNotNull(newChildAsScene, nameof(newChildAsScene));
              newChildAsScene.SetDefaults(OblaRoContext.AppSettings);
              srcScene.Attributes?.CopyTo(newChildAsScene.GetAttributes());
              newChildAsScene.WaitTime = srcScene.WaitTime;
              if (srcScene.OwnsAttachment)
              {
                var srcAttachment = srcScene.Attachment;
                // Clone is called with doNotCopyPrimaryKey false and deepCopy true, and the clone
                // replaces the candidate as the new child's attachment.
                var attachmentClone = srcAttachment?.Clone(doNotCopyPrimaryKey: false, deepCopy: true);
                childAttachmentCandidate = (IMediaRecord)attachmentClone;
                var attachmentAsChild = srcAttachment as IChildRecord;
                if (attachmentAsChild != null && attachmentAsChild.HasParent)
                {
                  // A clone that lives under a parent media record has its barcode id and display
                  // order reset to 0, then joins that parent's children, and the parent is queued
                  // for update.
                  if (attachmentAsChild.Parent is IParentMediaRecord)
                  {
                    if (childAttachmentCandidate is IChildMediaRecord childMedia)
                    {
                      childMedia.BarcodeId = 0;
                      childMedia.DisplayOrder = 0;
                    }
                  }
                  attachmentAsChild.Parent.Children.Add(childAttachmentCandidate);
                  toUpdate.Add(attachmentAsChild.Parent);
                }
                toInsert.Add(childAttachmentCandidate);
                var attachmentAsLimited = srcAttachment as IHasLimit;
                if (attachmentAsLimited != null) // Create a copy of the limit, as well
                {
                  var limitClone = (Limit)attachmentAsLimited.Limit.Clone(doNotCopyPrimaryKey: false, deepCopy: true);
                  ((IHasLimit)childAttachmentCandidate).Limit = limitClone;
                  toInsert.Add(limitClone);
                  if (attachmentAsLimited is Designation attachmentAsDesignation)
                  {
                    if (childAttachmentCandidate is Designation cloneAsDesignation && cloneAsDesignation.Attributes?.IsReadOnly == true)
                        cloneAsDesignation.Attributes.IsReadOnly = false;
                    var highlighterValues = TranscriptToolkit.Highlighters;
                    // Attempt to find a highlighter for the limit, or use the first highlighter from the transcript toolkit
                    if (!highlighterValues.Any(h => h.Id == limitClone.HighlighterId))
                    {
                      // Only ISceneRecord children are counted, the first toIndex of them scanned
                      // from the last back; with toIndex 3, scenes 2, 1 and 0 are tried in that
                      // order.
                      var targetPreviousSceneDesignationHighlight = (target.Children.OfType<ISceneRecord>()
                                                                                   .Take(toIndex)
                                                                                   .Reverse()
                                                                                   .FirstOrDefault(r =>
                                                                                   {
                                                                                     var attachment = r.Attachment;
                                                                                     if (!(attachment is Designation designation)) return false;
                                                                                     var isKnownHighlight = highlighterValues.Any(h => h.Id == designation.Limit?.HighlighterId);
                                                                                     return isKnownHighlight;
                                                                                   })
                                                                        ?.Attachment as Designation);
                      // With no earlier scene carrying a known highlighter, the first toolkit
                      // highlighter is taken, so the toolkit must hold at least one.
                      limitClone.HighlighterId = targetPreviousSceneDesignationHighlight?.Limit?.HighlighterId ?? highlighterValues[0].Id;
                    }
                  }
                }
                // Children of the source attachment are loaded, deep-cloned, ordered under the
                // cloned attachment and queued for insert, with the clone queued for update.
                var attachmentAsParent = srcAttachment as IParentRecord;
                if (attachmentAsParent != null && srcAttachment.HasChildren)
                {
                  await attachmentAsParent.LoadChildren(repo);
                  var attachmentChildClones = attachmentAsParent.Children.ReadOnly.SelectToReadOnly(l => l.Clone(doNotCopyPrimaryKey: false, deepCopy: true));
                  var attachmentAsChildParent = (IParentRecord)childAttachmentCandidate!;
                  attachmentAsChildParent.Children.SetItems(attachmentChildClones);
                  attachmentAsChildParent.Children.ReassignDisplayOrder();
                  toInsert.AddRange(attachmentChildClones);
                  toUpdate.Add(childAttachmentCandidate);
                }
              }
            }
            childWithAttachment.Attachment = childAttachmentCandidate;
            children.Add(child);
          }
          else
          {
            // Direct copy candidates are tried as the source, its attachment in the default form,
            // then the true form; the first child the target accepts is used.
            IChildRecord childCandidate = null;
            if (src is IChildRecord srcChild && target.CanHaveChild(srcChild))
              childCandidate = srcChild;
            else
            {
              var attachmentAsChild = src.GetAttachmentOrSelf() as IChildRecord;
              if (attachmentAsChild != null && target.CanHaveChild(attachmentAsChild))
                childCandidate = attachmentAsChild;
              else
              {
                var attachmentAsChild2 = src.GetAttachmentOrSelf(true) as IChildRecord;
                if (attachmentAsChild2 != null && target.CanHaveChild(attachmentAsChild2))
                  childCandidate = attachmentAsChild2;
              }
            }
            if (childCandidate != null)
            {
              IChildRecord child = null;
              // Annotations copied onto annotateable or annotation targets go through the
              // registrar, targeting the L2 media found from the target or, failing that, the
              // annotation's own parent.
              if (target.IsOfAnyType<IAnnotateableRecord, IAnnotationRecord>() && src is IAnnotationRecord srcAnnotation)
              {
                var l2 = (IAnnotateableRecord)((target as IMediaRecord)?.FindL2Media() ?? srcAnnotation.Parent);
                child = await caseContext.MediaRegistrar.CopyAnnotationRecord(srcAnnotation, l2, toIndex, repo);
              }
              else
              {
                // Other children are fresh records from the target, filled by CopyTo from the
                // source.
                child = target.CreateChild();
                if (child is ISceneRecord sceneChild)
                  sceneChild.SetDefaults(OblaRoContext.AppSettings);
                if (child is IAdmittableRecord admittableChild && target is IAdmittableRecord admittableTgt)
                  admittableChild.AdmittedOn = admittableTgt.AdmittedOn;
                child.Parent = target;
                src.CopyTo(child, true);
              }
              children.Add(child);
            }
            else if (src is IScriptRecord srcScript && target is IScriptRecord)
            {
              foreach (var child in srcScript.Children.ToReadOnly<ICaseRecord>())
              {
                Guard.IsTrue(child.CanHaveParent(target), "canHaveParent");
                var newChild = target.CreateChild();
                if (newChild is ISceneRecord sceneChild)
                  sceneChild.SetDefaults(OblaRoContext.AppSettings);
                if (newChild is IAdmittableRecord admittableChild && target is IAdmittableRecord admittableTgt)
                  admittableChild.AdmittedOn = admittableTgt.AdmittedOn;
                newChild.Parent = target;
                child.CopyTo(newChild, true);
                children.Add(newChild);
              }
            }
          }
        }
        // When no child was produced, nothing is written and the repository session closes without
        // a commit.
        if (children.Count == 0) return ReadOnlyArray<ICaseRecord>.Empty;
        status.SetPercentComplete(0.75f);

        // Phantom children under a parent media record get barcode id 0.
        if (target is IParentMediaRecord)
          foreach (var child in children.Where(c => c.IsPhantom).Cast<IChildMediaRecord>())
            child.BarcodeId = 0;
        status.SetPercentComplete(0.85f);
        status.Message = "Saving changes...";
        // Cloned attachments, limits and attachment children are inserted before the loop below
        // reads each attachment's DatabaseId.
        await repo.Insert(toInsert.AsReadOnlyArray());
        foreach (var child in children)
        {
          // Scenes and links record their media attachment's database id and media type as source;
          // a notebook with a media attachment takes the id as its name.
          switch (child)
          {
            case ISceneRecord scene when scene.Attachment is IMediaRecord media:
              scene.SourceId = media.DatabaseId.ToString();
              scene.SourceType = media.MediaType;
              break;
            case Link link when link.Attachment is IMediaRecord media:
              link.SourceId = media.DatabaseId.ToString();
              link.SourceType = media.MediaType;
              break;
            case Notebook notebook when notebook.Attachment is IMediaRecord media:
              notebook.Name = media.DatabaseId.ToString();
              break;
          }
        }
        using (TimedLocker.Lock(target.Children.SyncRoot, false))
        {
          // Check to see if the children have already been added
          var newChildren = children.Except(target.Children.OfType<IChildRecord>()).ToList();
          if (newChildren.Count > 0) // Insert if not already added
          {
            toIndex = toIndex.Constrain(0, target.Children.Count);
            // Only the children not already present are inserted, together at the drop index.
            target.Children.InsertRange(toIndex, newChildren.AsReadOnlyArray());
          }
        }
        // Display orders are reassigned over the whole list; the new children are saved, then the
        // target and every reordered record are updated before the single commit.
        var reordered = target.Children.ReassignDisplayOrder();
        await repo.Save(children.AsReadOnlyArray());
        status.SetPercentComplete(0.95f);
        toUpdate.Add(target);
        toUpdate.AddRange(reordered);
        await repo.Update(toUpdate.AsReadOnly());
        await repo.CommitChanges();
        return children.AsReadOnlyArray();
      }
    }

    protected override void OnExpandedChanged()
    {
      // The expanded state is saved on every change.
      TreeContext.SaveExpandedState(this);
      base.OnExpandedChanged();
    }

    protected override void OnParentChanged()
    {
      base.OnParentChanged();
      // The |= only ever expands: a saved expanded state opens the node after a parent change but
      // never collapses it.
      IsExpanded |= TreeContext.IsExpanded(this);
    }

    private void HandleTreeLabelSettingsChanged(object sender, EventArgs e)
    {
      // Label setting changes surface only as a change notification for Item.
      OnPropertyChanged(nameof(Item));
    }

    private void HandleItemChanged(object sender, EventArgs e)
    {
      OnItemChanged();
    }

    private void HandleItemPropertyChanged(object sender, EventArgs e)
    {
      OnItemPropertyChanged();
    }

    /// <summary>
    /// A deleted record removes this node's record from the parent node's list on a background
    /// task; nothing happens without a parent.
    /// </summary>
    private void HandleItemDeleted(object sender, EventArgs e)
    {
      var items = Item.AsReadOnlyArrayOfWhereNotNull();
      var siblings = Parent?.Children;
      if (items.Count > 0 && siblings != null)
        Task.Run(() => siblings.TryRemoveItems(items));
    }

    /// <summary>
    /// Bridges the task-returning highlighter event to the synchronous RefreshHighlighter.
    /// </summary>
    private Task TranscriptToolkit_HighlightersChanged(object sender, EventArgs e)
    {
      return TaskHelper.InvokeAndReturnAsTask(RefreshHighlighter);
    }
    /// <summary>
    /// Decides which record supplies a node's children, null meaning the node shows none. Scenes
    /// without a Designation attachment, notebooks attached to such scenes, links and null show
    /// none, as do Deposition and DepositionSegment records unless a debugger is attached.
    /// Everything else uses its attachment (true form) or itself when that is an IParentRecord; a
    /// scene attached to a Designation, for example, gets its children from the Designation if it
    /// is a parent record.
    /// </summary>
    private static IParentRecord GetParentForChildItemsInternal(ICaseRecord item)
    {
      switch (item)
      {
        case ISceneRecord mediaScene when !(mediaScene.Attachment is Designation):
        case Notebook native when native.Attachment is ISceneRecord annoScene && !(annoScene.Attachment is Designation):
        case Deposition _ when !Guard.IsDebuggerAttached:
        case DepositionSegment _ when !Guard.IsDebuggerAttached:
        case Link _:
        case null:
          return null;
        default:
          return item.GetAttachmentOrSelf(true) as IParentRecord;
      }
    }

    /// <summary>
    /// Returns the cached wrapper for recordComparison, creating one that compares the nodes'
    /// items, with null nodes passing null. If two threads miss at once, one TryAdd fails and that
    /// caller keeps its own uncached delegate; later calls receive the cached one.
    /// </summary>
    private static Comparison<ITreeRecordViewModel> CreateRecordItemComparer(Comparison<ICaseRecord> recordComparison)
    {
      if (Comparers.TryGetValue(recordComparison, out var comparer))
        return comparer;
      comparer = (x, y) => recordComparison(x?.Item, y?.Item);
      Comparers.TryAdd(recordComparison, comparer);
      return comparer;
    }

    /// <summary>
    /// Set only in BindItem, for native notebooks whose file exists.
    /// </summary>
    public IFilesystemItem NativeItem { get; private set; }

    /// <summary>
    /// A non-negative base level is remembered; a negative one is replaced by the remembered value
    /// unless the record is a notebook. Example: a parent at level 2 sets 3 in BindParent, so a
    /// later base level of -1 still reports 3.
    /// </summary>
    public override int Level
    {
      get
      {
        var level = base.Level;
        if (level >= 0)
          _levelOverride = level;
        else if (_levelOverride is { } value && !(Item is Notebook))
          level = value;
        return level;
      }
    }
    public bool AutoLoadChildren
    {
      get => _autoLoadChildren;
      set => _autoLoadChildren = value;
    }

    public override bool IsExpandable => _isExpandableOverride ?? base.IsExpandable;

    /// <summary>
    /// Both notifications fire only when the value actually changes.
    /// </summary>
    public bool? IsExpandableOverride
    {
      get => _isExpandableOverride;
      set
      {
        if (!Notifier.SetProperty(ref _isExpandableOverride, value, out _)) return;
        OnPropertyChanged(nameof(IsExpandableOverride));
        OnPropertyChanged(nameof(IsExpandable));
      }
    }

    public bool HasHighlighter => Highlighter != null;
    /// <summary>
    /// Setting Highlighter also notifies HasHighlighter, and only on change.
    /// </summary>
    public Highlighter Highlighter
    {
      get => _highlighter;
      protected set
      {
        if (!Notifier.SetProperty(ref _highlighter, value, out _)) return;
        OnPropertyChanged(nameof(HasHighlighter));
        OnPropertyChanged(nameof(Highlighter));
      }
    }

    public string FilePath { get; set; }
    public bool IsSeparator => Item is Notebook native && native.IsSeparator;
    public bool IsSeparatorDouble => Item is Notebook native && native.IsSeparatorDouble;
    public bool IsNative => Item is Notebook native && native.IsNative;
    public bool IsScene => Item is ISceneRecord;
    /// <summary>
    /// Admission is read from the attachment (true form) or the record, and requires the node to be
    /// admittable first.
    /// </summary>
    public bool IsAdmitted => IsAdmittable && Item?.GetAttachmentOrSelf(true) is IMediaRecord mediaItem && mediaItem.IsAdmitted;

    /// <summary>
    /// True for a media child that is not admittable itself but whose admittable parent is
    /// admitted.
    /// </summary>
    public bool IsAdmittedByParentOnly
    {
      get
      {
        var item = Item?.GetAttachmentOrSelf(true);
        if (item is IChildMediaRecord mediaChild && !(item is IAdmittableRecord))
          return mediaChild.Parent is IAdmittableRecord && mediaChild.Parent.IsAdmitted;
        return false;
      }
    }

    /// <summary>
    /// Climbs parent nodes recursively; notebooks with a parent, media scenes and links count as
    /// adjacent regardless of admission.
    /// </summary>
    public bool HasAdmittableAdjacent => IsAdmittable || Parent?.IsAdmittable == true || Parent?.HasAdmittableAdjacent == true
    || (Item is Notebook { HasParent: true } || Item is MediaScene || Item is Link);


    /// <summary>
    /// Admittable either directly through the attachment or the record, or through an admittable
    /// parent.
    /// </summary>
    public bool IsAdmittable => Item?.GetAttachmentOrSelf(true) is IAdmittableRecord || IsAdmittableByParentOnly;
    public bool IsAdmittableByParentOnly => Item?.GetAttachmentOrSelf(true) is IChildMediaRecord { Parent: IAdmittableRecord } mediaChild
                        && !(mediaChild is IAdmittableRecord);
    /// <summary>
    /// Unlike AdmittedOnLocal, reads the record itself rather than its attachment and renders the
    /// local time through Humanizer.
    /// </summary>
    public string AdmittedOnLocalFriendly => (Item as IMediaRecord)?.AdmittedOn?.ToLocalTime().Humanize();
    /// <summary>
    /// Builds text such as "today, &lt;month&gt; &lt;day&gt; at 3:07 pm": month name and day, the
    /// year only when it differs from the current one, then the time with a lowercase AM/PM
    /// designator. Records without an admission time give an empty string.
    /// </summary>
    public string AdmittedOnLocal
    {
      get
      {
        var item = Item?.GetAttachmentOrSelf(true);
        var admittedOnLocal = item is IMediaRecord a && a.AdmittedOn is DateTime d ? d.ToLocalTime() : default;
        if (admittedOnLocal == default) return string.Empty;
        var amString = admittedOnLocal.ToLocalTime().ToString("tt").ToLower();
        var yearStr = admittedOnLocal.Year == DateTime.Now.Year ? string.Empty : ", yyy";
        var timeStr = admittedOnLocal.ToString(@"a\t h\:mm ") + amString;
        var dateStr = admittedOnLocal.ToString("MMMM d" + yearStr);
        if (admittedOnLocal.IsToday())
          dateStr = "today, " + dateStr;
        if (admittedOnLocal.IsYesterday())
          dateStr = "yesterday, " + dateStr;
        return dateStr + " " + timeStr;
      }
    }
    /// <summary>
    /// Only container notebooks with a non-empty tag set report tags.
    /// </summary>
    public bool HasTags => Item is Notebook { IsContainer: true } record && record.Attributes?.Tags.IsEmpty == false;
    /// <summary>
    /// True for notebooks that are neither native nor media.
    /// </summary>
    public bool IsNotebook => Item is Notebook native && !native.IsNative && !native.IsMedia;
    public bool IsTargetNotebook => Item is Notebook native && native.IsTargetNotebook;
    /// <summary>
    /// These hide the base members with casts to the specialised types, which throw if the base
    /// holds another type.
    /// </summary>
    public new IMediaTreeContext TreeContext => (IMediaTreeContext)base.TreeContext;
    public new ITreeRecordRootViewModel Root => (ITreeRecordRootViewModel)base.Root;
    public new TreeRecordList Children => (TreeRecordList)base.Children;
    ITreeRecordViewModel ITreeRecordViewModel.Parent => Parent;
    /// <summary>
    /// The setter also pushes the comparison to the child list once it exists, and notifies only on
    /// change.
    /// </summary>
    public Comparison<ITreeRecordViewModel> ChildSorter
    {
      get => _childSorter;
      protected set
      {
        if (!Notifier.SetProperty(ref _childSorter, value, out _)) return;
        if (IsChildListCreated)
          Children.Sorter = value;
        OnPropertyChanged(nameof(ChildSorter));
      }
    }
  }
}
