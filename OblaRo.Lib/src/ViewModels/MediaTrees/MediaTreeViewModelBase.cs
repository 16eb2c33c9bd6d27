/*
 * Loads, shows and edits a case's tree of media records, and exposes the label and sort options
 * that drive how the tree displays them. Most control arrives through view lifecycle overrides and
 * case open or close messages. These flow into OnOpenedChanged and then into Reload, which clears
 * the root node and refreshes it from the repository. The IsOpened flag gates reloading, selection
 * handling and record selection. Repository work holds the case context with TryHold and disposes
 * it in finally blocks or using scopes. Label and sort properties read and write
 * ViewModelContext.Settings and raise notifications for every property derived from the same
 * setting.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Humanizer;
using MvvmCross.Base;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Transcripts;
using OblaRo.ViewModels.Designations;
using OblaRo.Threading;

namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
///  Base class for all media tree view models.
/// </summary>
public abstract class MediaTreeViewModelBase<TRootData>
    : TreeViewModelBase<ITreeRecordRootViewModel, TRootData, ITreeRecordViewModel, ICaseRecord>, IMediaTreeViewModel
    where TRootData : class, ICaseRecord
{
    /// <summary>
    /// Backing field for IsOpened, which gates Reload and OnSelectionChanged; a change runs
    /// OnOpenedChanged from the setter.
    /// </summary>
    private bool _isOpened;
    /// <summary>
    /// Backing field for CanSort; the three CanSortBy properties all require it.
    /// </summary>
    private bool _canSort;
    /// <summary>
    /// Backing field for AutoLoad; when true, opening the tree or showing the view starts
    /// Reload(false).
    /// </summary>
    private bool _autoLoad;
    /// <summary>
    /// One-slot semaphore (initial and maximum count 1), so at most one Reload body runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _reloadLock = new(1, 1);

    /// <summary>
    /// Defaults go through the property setters, so they raise notifications. AutoLoad = true
    /// starts Reload(false), which returns at its first guard because _isOpened is still false at
    /// this point.
    /// </summary>
    protected MediaTreeViewModelBase(IMediaTreeContextBase<TRootData> mediaTreeContext) : base(mediaTreeContext)
    {
        // set default view model properties
        DisplayName = mediaTreeContext.DisplayName;
        CanSort = true;
        AutoLoad = true;

        SummaryModel = ViewModelContext.CreateSummaryModel();
        // Root insert and delete messages are routed to the private handlers, which forward to the
        // virtual hooks below so subclasses can override the tree update.
        ViewModelContext.RegisterRootInsertionHandler(HandleRootInsertionMessage);
        ViewModelContext.RegisterRootDeletionHandler(HandleRootDeletionMessage);
    }

    protected virtual Task OnRootRecordsInserted(IReadOnlyArray<IRecord> records)
    {
        // Only ICaseRecord entries reach the tree; other IRecord types in the message are dropped.
        // The synchronous add is wrapped as a Task to fit the handler signature.
        return TaskHelper.InvokeAndReturnAsTask(() => TreeItems.TryAddItems(records.ToReadOnlyWhereOfType<ICaseRecord>()));
    }

    protected virtual Task OnRootRecordsDeleted(IReadOnlyArray<int> records)
    {
        // Removes every top-level tree item whose record key appears in the deleted keys; items
        // without a record map to key -1.
        return TaskHelper.InvokeAndReturnAsTask(
            () =>
            {
                // convert keys to a sorted list to enable binary search on it
                var keys = records.ToList();
                // Sorting once makes each per-item lookup a binary search. Example: keys [7, 3, 9]
                // become [3, 7, 9]; an item with key 7 is found at index 1 and removed, while an
                // item with key 5 gets a negative result and stays.
                keys.Sort();

                // find nodes in the tree that match the specified records
                var nodes = TreeItems.Where(i => keys.BinarySearch(i.Item?.PrimaryKey ?? -1) >= 0)
                    .Select(i => i.Item)
                    .WhereNotNull();

                // convert nodes to a read-only array for the repository
                var deleted = nodes.ToReadOnly();

                // remove the nodes from the tree
                TreeItems.TryRemoveItems(deleted);
            });
    }

    /// <summary>
    /// Adapts the messaging handler signature to the overridable insertion hook.
    /// </summary>
    private Task HandleRootInsertionMessage(IReadOnlyArray<IRecord> records, CancellationToken token)
    {
        return OnRootRecordsInserted(records);
    }

    /// <summary>
    /// Adapts the messaging handler signature to the overridable deletion hook.
    /// </summary>
    private Task HandleRootDeletionMessage(IReadOnlyArray<int> records, CancellationToken token)
    {
        return OnRootRecordsDeleted(records);
    }

    /// <summary>
    /// Remembered expansion states are cleared first, so a later reload does not re-expand the
    /// nodes that are collapsed here.
    /// </summary>
    public virtual void CollapseAllNodes()
    {
        ViewModelContext.ClearExpandedStates();

        // The currently expanded descendants are taken once and then collapsed one by one.
        var expanded = TreeItems.ExpandedDescendants;
        // Notifications on each node are suspended for the loop and resume when the scope is
        // disposed, so the UI does not react to every single collapse.
        using (expanded.BeginNotifySuspensionScopeOnEach(false))
        {
            foreach (var d in expanded)
            {
                ((ITreeNode)d).IsExpanded = false;
            }
        }
    }

    /// <summary>
    /// Does nothing for a null record or a hidden tree. Setting IsOpened to true can itself start a
    /// reload through the setter. With expansion the tree is opened down to the record; without it,
    /// the code polls for an already realized node.
    /// </summary>
    public async Task SelectRecord(ICaseRecord? record, bool bringToTop = false, bool doNotExpand = false)
    {
        if (record is null || !IsShown)
        {
            return;
        }

        IsOpened = true;
        
        // synchronously expand the root node to make its child items available without any delay caused by tree item disposal
        //  (the root must always be realized)
        if (!doNotExpand)
        {
            // The record itself becomes the selection. The node returned by ExpandToRecord is only
            // scrolled into view; when it is null, the selection stays but nothing scrolls.
            var root = await TreeRoot.ExpandToRecord(record);
            TreeItems.SetItemSelection(ReadOnlyArray.AsReadOnlyArrayOf(record));
            
            root?.BringIntoView(bringToTop);
        }
        else
        {
            // The loop runs i = 1 through 9, so there are at most nine attempts 250 ms apart,
            // about 2.25 seconds in all.
            const int maxTries = 10;
            ITreeRecordViewModel? item = null;

            for (var i = 1; i < maxTries; i++)
            {
                // adding a delay to allow the selected item to be realized, whose path could have been disposed while browsing previously
                await Task.Delay(250);

                // A node matches when its own record or its attachment is equivalent to the
                // requested record.
                item = TreeRoot.FindDescendants<ITreeRecordViewModel>(n => n.Item?.IsEquivalent(record) == true || n.Item?.GetAttachmentOrSelf(false)?.IsEquivalent(record) == true)
                        .FirstOrDefault();

                // If the found node is the record's parent but does not yet list the child, the
                // tree is still being rebuilt, so the loop waits another round.
                if (item?.Item is IParentRecord itemParent && record is IChildRecord child && itemParent.IsEquivalent(child.Parent) && !itemParent.Children.Contains(child))
                {
                    // wait for the undisposed, un-reassigned items to be expanded
                    continue;
                }

                // The loop stops once the node is inside an expanded path. If it never is, item
                // keeps the last match found and is still selected after the loop.
                if (item is not null && TreeRoot.Children.ExpandedDescendants.Contains(item))
                {
                    // break out of the loop when the selected item is retrieved
                    break;
                }
            }

            if (item is not null)
            {
                // The node's own record is selected instead of the requested one, so an attachment
                // match selects the node that carries it.
                TreeItems.SetItemSelection(ReadOnlyArray.AsReadOnlyArrayOfWhereNotNull(item.Item));
                item.BringIntoView(bringToTop);
            }
        }
    }

    /// <summary>
    /// Returns quietly unless the node holds a scene and a case context can be held. The model and
    /// view change first; the save happens after a short delay.
    /// </summary>
    public async Task ToggleSceneAutoAdvance(ITreeRecordViewModel? vm)
    {
        if (vm?.Item is not ISceneRecord scene || !OblaRoContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        try
        {
            // update the model
            var value = scene.Attributes?.IsAutoAdvance ?? false;
            // A null Attributes reads as false, so the first toggle on such a scene sets
            // auto-advance to true.
            scene.GetAttributes().IsAutoAdvance = !value;

            // update the view
            vm.RaisePropertyChanged(nameof(vm.Item));

            // wait for the UI to process the change before writing, to ensure a responsive UI
            await Task.Delay(250);

            // persist the model on a background thread
            await caseContext.Repository.Write(w => w.Save(scene));
        }
        finally
        {
            // The hold is released even when the save throws.
            caseContext.Dispose();
        }
    }

    /// <summary>
    /// Uses the first selected node, resolved to its attachment, and opens a view by record type.
    /// The native Notebook case must stay above the plain Notebook case, or native notebooks would
    /// open in the sidebar. Types not listed do nothing.
    /// </summary>
    public async Task ShowViewForSelectedItem()
    {
        var record = TreeItems.SelectedDescendants.FirstOrDefault()?.Item?.GetAttachmentOrSelf(true);

        switch (record)
        {
            case DesignationScript:
                var designationScriptParam = new ShowMediaSidebarViewCommandParameter(record.AsReadOnlyArrayOfWhereNotNull());
                await Commands.ShowDesignationsSidebar.Execute(designationScriptParam);
                break;
            case MediaScript:
                var mediaScriptParam = new ShowMediaSidebarViewCommandParameter(record.AsReadOnlyArrayOfWhereNotNull());
                await Commands.ShowMediaScriptsSidebar.Execute(mediaScriptParam);
                break;
            case Notebook { IsNative: true } notebook:
            {
                // A native notebook opens its file in the default application instead of a
                // sidebar.
                var nativeFilePath = notebook.GetAbsoluteNativeFilePath();

                // Without a path there is nothing to open and no message.
                if (nativeFilePath is null)
                {
                    break;
                }

                var file = Path.GetFileName(nativeFilePath);

                if (ViewModelContext.FileManager.IsFile(nativeFilePath))
                {
                    // Only an explicit true result gives feedback; false or null stay silent.
                    if (ViewModelContext.FileManager.OpenInDefaultApp(nativeFilePath) == true)
                    {
                        ViewModelContext.AppMessenger.Notify($"Opening '{file}'...");

                        // While an off-air presentation runs, its content is blanked after the
                        // external file is launched.
                        if (NavigationService.Presentation.IsPresentingOffAir)
                        {
                            await NavigationService.Presentation.PresentationContent.Blank();
                        }
                    }
                }
                else
                {
                    ViewModelContext.AppMessenger.Notify($"File not found: '{file}'.");
                }

                break;
            }
            case Notebook:
                var notebookParam = new ShowMediaSidebarViewCommandParameter(record.AsReadOnlyArrayOfWhereNotNull());
                await Commands.ShowNotebooksSidebar.Execute(notebookParam);
                break;
            // Transcript-related records open the transcript viewer and then the designation
            // editor, in that order.
            case Deposition or DepositionSegment or Designation:
                await Commands.ShowViewType.Execute(typeof(ITranscriptViewerViewModel));
                await Commands.ShowViewType.Execute(typeof(IDesignationEditorViewModel));
                break;
            case Document or Page or Treatment or Audiovisual or AudiovisualSegment or Clip:
                await Commands.ShowViewerView.Execute();
                break;
        }
    }

    /// <summary>
    /// Any record with a limit property is copied only when that limit is set; other records are
    /// always copied. Example: a document plus a clip with a null limit copies 1 record, and
    /// Humanizer renders the message as "Copied 1 item".
    /// </summary>
    public async Task CopySelected()
    {
        var items = SelectedItems;

        // copy supported record types
        var copied = items.Where(c => c is not IHasLimit limited || limited.Limit != null).ToReadOnly();

        // write to the clipboard
        await ViewModelContext.Clipboard.Set(copied);

        // provide a notification
        ViewModelContext.AppMessenger.Notify($"Copied {"item".ToQuantity(copied.Count)} to the clipboard.");
    }

    /// <summary>
    /// Copies the child records of the first selected page, read from the repository while the case
    /// is held.
    /// </summary>
    public async Task CopyAnnotations()
    {
        var items = SelectedItems;
        if (SelectedItems.OfType<Page>().FirstOrDefault() is not { } first)
        {
            return;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        try
        {
            // The children come from the repository, not from the tree, so nodes that are not
            // realized do not matter.
            var annotations = await first.GetChildren(caseContext.Repository);

            // write to the clipboard
            await ViewModelContext.Clipboard.Set(annotations);

            // provide a notification
            ViewModelContext.AppMessenger.Notify($"Copied {"item".ToQuantity(annotations.Count)} to the clipboard.");
        }
        finally
        {
            caseContext.Dispose();
        }
    }

    /// <summary>
    /// Only Treatment records on the clipboard are considered. They are pasted at the end of the
    /// first selected node's child-item parent.
    /// </summary>
    public async Task PasteAnnotations()
    { 
        var result = ViewModelContext.Clipboard.GetRecords();
        if (!result.Success || result.Value.Count == 0)
        {
            return;   
        }

        var records = result.Value.ToReadOnlyWhereOfType<Treatment>();

        // get the current selection from the tree and ensure it is a parent record
        var target = TreeItems.SelectedDescendants.FirstOrDefault();
        // GetParentForChildItems can return a record other than the node's own item, and the
        // insert index is that record's child count.
        if (target?.GetParentForChildItems() is IParentRecord targetParent)
        {
            // show the paste at the end of the item
            var index = targetParent.ChildCount;

            // insert records into the target model
            var pasted = await target.AcceptPaste(index, records);
            if (pasted.Count > 0)
            {
                // The message names the target only when the node has a record.
                string targetSuffix = target.Item is { } t ? $" into {t.GetLabel()}" : "";
                ViewModelContext.AppMessenger.Notify($"Pasted {"item".ToQuantity(pasted.Count)}{targetSuffix}.");
            }
        }
    }

    /// <summary>
    /// Copies the child records of the first selected audiovisual segment, keeping only those whose
    /// Limit is set.
    /// </summary>
    public async Task CopyClips()
    {
        // only allow copying one parent record at a time (media attachments can have multiple parents)
        _ = SelectedItems;
        if (SelectedItems.OfType<AudiovisualSegment>().FirstOrDefault() is not { } first)
        {
            return;
        }

        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        try
        {
            var children = await first.GetChildren(caseContext.Repository);

            // copy supported record types
            var copied = children.Where(c => c.Limit != null).ToReadOnly();

            // write to the clipboard
            await ViewModelContext.Clipboard.Set(copied);

            // provide a notification
            ViewModelContext.AppMessenger.Notify($"Copied {"item".ToQuantity(copied.Count)} to the clipboard.");
        }
        finally
        {
            caseContext.Dispose();
        }
    }

    /// <summary>
    /// Same flow as PasteAnnotations, but only Clip records from the clipboard are used.
    /// </summary>
    public async Task PasteClips()
    {
        var result = ViewModelContext.Clipboard.GetRecords();
        if (!result.Success || result.Value.Count == 0)
        {
            return;   
        }

        var records = result.Value.ToReadOnlyWhereOfType<Clip>();

        // get the current selection from the tree and ensure it is a parent record
        var target = TreeItems.SelectedDescendants.FirstOrDefault();
        if (target?.GetParentForChildItems() is IParentRecord targetParent)
        {
            // show the paste at the end of the item
            var index = targetParent.ChildCount;

            // insert records into the target model
            var pasted = await target.AcceptPaste(index, records);
            if (pasted.Count > 0)
            {
                string targetSuffix = target.Item is { } t ? $" into {t.GetLabel()}" : "";
                ViewModelContext.AppMessenger.Notify($"Pasted {"item".ToQuantity(pasted.Count)}{targetSuffix}.");
            }
        }
    }

    /// <summary>
    /// Pastes every case record from the clipboard as the last children of the first selected node.
    /// The node decides through AcceptPaste what it actually takes.
    /// </summary>
    public async Task PasteIntoSelection()
    {
        // read from the clipboard
        var result = ViewModelContext.Clipboard.GetRecords();
        if (!result.Success || result.Value.Count == 0)
        {
            return;   
        }

        var records = result.Value.ToReadOnlyWhereOfType<ICaseRecord>();

        // get the current selection from the tree
        var target = TreeItems.SelectedDescendants.FirstOrDefault();

        // do not allow pasting into a non-parent item
        if (target?.GetParentForChildItems() is IParentRecord targetParent)
        {
            // show the paste at the end of the item
            var index = targetParent.ChildCount;

            // insert records into the target model
            var pasted = await target.AcceptPaste(index, records);
            if (pasted.Count > 0)
            {
                string targetSuffix = target.Item is { } t ? $" into {t.GetLabel()}" : "";
                ViewModelContext.AppMessenger.Notify($"Pasted {"item".ToQuantity(pasted.Count)}{targetSuffix}.");
            }
        }
    }

    /// <summary>
    /// Inserts the clipboard records into the parent node of the first selected node, at the
    /// selection's own index, so they land just before it. Example: selection at index 2 gets the
    /// records at 2 and moves to 2 + n.
    /// </summary>
    public async Task PasteBeforeSelection()
    {
        // read from the clipboard
        var result = ViewModelContext.Clipboard.GetRecords();
        if (!result.Success || result.Value.Count == 0)
        {
            return;   
        }

        var records = result.Value.ToReadOnlyWhereOfType<ICaseRecord>();

        // get the current selection from the tree
        var selectedItem = TreeItems.SelectedDescendants.FirstOrDefault();

        // get the target for insertion (its parent)
        var target = selectedItem?.Parent;

        // do not allow pasting into something that is not a record
        if (selectedItem is not null)
        {
            var selectionParentAllowed = target?.GetParentForChildItems() is IParentRecord;
            // The root also qualifies when it accepts drops and every record is a notebook that
            // needs no attachment. All over an empty set is true.
            var rootAllowed = TreeRoot.IsDropAllowedInRoot && records.All(r => r is Notebook { IsAttachmentRequired: false });

            if (selectionParentAllowed || rootAllowed)
            {
                // show the paste at the same location as the selection
                var index = target.Children.IndexOf(selectedItem);
                // A negative index means the selected node is not among the parent's children, so
                // nothing is pasted.
                if (index >= 0)
                {
                    // insert records into the target model
                    var pasted = await target.AcceptPaste(index, records);
                    if (pasted.Count > 0)
                    {
                        string targetSuffix = target.Item is { } t ? $" into {t.GetLabel()}" : "";
                        ViewModelContext.AppMessenger.Notify($"Pasted {"item".ToQuantity(pasted.Count)}{targetSuffix}.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Mirrors PasteBeforeSelection, but anchors on the last selected node and inserts one past it.
    /// Example: last selected at index 4 gets the records at index 5.
    /// </summary>
    public async Task PasteAfterSelection()
    {
        // read from the clipboard
        var result = ViewModelContext.Clipboard.GetRecords();
        if (!result.Success || result.Value.Count == 0)
        {
            return;   
        }

        var records = result.Value.ToReadOnlyWhereOfType<ICaseRecord>();

        // get the current selection from the tree
        var selectedItem = TreeItems.SelectedDescendants.LastOrDefault();

        // get the target for insertion (its parent)
        var target = selectedItem?.Parent;

        // do not allow pasting into something that is not a record
        if (selectedItem is not null)
        {
            var selectionParentAllowed = target?.GetParentForChildItems() is IParentRecord;
            var rootAllowed = TreeRoot.IsDropAllowedInRoot && records.All(r => r is Notebook { IsAttachmentRequired: false });

            if (selectionParentAllowed || rootAllowed)
            {
                // show the paste at the same location as the selection
                var index = target.Children.IndexOf(selectedItem);
                if (index >= 0)
                {
                    // insert records into the target model
                    var pasted = await target.AcceptPaste(index + 1, records);
                    if (pasted.Count > 0)
                    {
                        string targetSuffix = target.Item is { } t ? $" into {t.GetLabel()}" : "";
                        ViewModelContext.AppMessenger.Notify($"Pasted {"item".ToQuantity(pasted.Count)}{targetSuffix}.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// A tree that is not opened never loads. The whole body runs on the thread pool under
    /// _reloadLock.
    /// </summary>
    public virtual async Task Reload(bool forceRefresh)
    {
        if (!IsOpened)
        {
            return;
        }

        // One reload at a time: another reload's clear would empty the tree while this one's load
        // sets its items, and that reload's refresh is skipped while this load runs.
        await _reloadLock.WaitAsync();
        try
        {
            await TaskHelper.InvokeOnThreadPool(
                async () =>
                {
                    // The using declaration tolerates null, so a missing case simply gives no
                    // context to dispose.
                    using var caseContext = ViewModelContext.Case.TryHold(out var held) ? held : null;

                    // Without force, an unchanged item count skips the rebuild. Example: 12 tree
                    // items and a repository count of 12 returns with the tree untouched; 12
                    // against 13 clears and refreshes. Only counts are compared, not record
                    // identities.
                    if (!forceRefresh && TreeItems.Count > 0 && caseContext is not null)
                    {
                        var count = await caseContext.Repository.Read(r => r.Count(TreeRoot.RecordSource));
                        if (TreeItems.Count == count)
                        {
                            return;
                        }
                    }

                    ((ITreeNode)TreeRoot).ClearChildren();

                    // The clear above runs before this check, so with no open case the tree ends
                    // empty and no refresh or message follows.
                    if (caseContext is null)
                    {
                        return;
                    }

                    // active case: refresh root to load counts and other data
                    await TreeRoot.Refresh();

                    // The message appears only after a refresh that did not throw.
                    ViewModelContext.AppMessenger.Notify($"Loaded {DisplayName}.");
                });
        }
        finally
        {
            // Releasing in finally keeps a failed reload from blocking every later one.
            _reloadLock.Release();
        }
    }

    /// <summary>
    /// Runs three steps: level-1 media records bound for a media source get a unique barcode and
    /// name, notebooks and level-1 media pass an edit dialog, and then the record is inserted and
    /// committed in one read-write session. Returns false only when the dialog is not confirmed, in
    /// which case nothing is written.
    /// </summary>
    public async Task<bool> TryAddRecord(ICaseRecord record, IParentRecord? addToParent, int? atIndex, ICaseContext caseContext)
    {
        // make the barcode unique within the media type
        var source = caseContext.Repository.GetSource(record);
        if (record is IL1Media media && source is IMediaRecordSource)
        {
            var barcode = media.Id;
            var mediaName = media.Name;

            // A blank barcode makes the search for a free barcode start from "1".
            if (string.IsNullOrWhiteSpace(barcode))
            {
                barcode = "1";
            }

            // ensure new media record has a unique barcode
            using (var r = await caseContext.Repository.OpenRead())
            {
                // The read session closes before the dialog opens, so no repository session is
                // held while the user edits.
                media.Id = await BarcodeHelper.GetFirstAvailableId(barcode, r);

                if (!string.IsNullOrWhiteSpace(mediaName))
                {
                    media.Name = await TranscriptToolkit.GetFirstAvailableName(mediaName, r);
                }
            }
        }

        // show the edit window for media and notebook inserts
        if (record is Notebook or IL1Media)
        {
            var editVm = ViewModelContext.CreateEditRecordModel(caseContext);
            editVm.Record = record;

            // Any dialog result other than Yes cancels the add.
            if (await editVm.ShowDialog() != DialogResult.Yes)
            {
                return false;
            }
        }

        using var repo = await caseContext.Repository.OpenReadWrite();
        // A non-container notebook cannot take children, so the new record goes into that
        // notebook's parent right after it. Example: a notebook at index 3 gives atIndex 4. A
        // negative index is passed on unchanged.
        if (addToParent is Notebook { IsContainer: false } nb)
        {
            var index = await nb.GetChildIndex(repo);

            atIndex = index;
            if (atIndex >= 0)
            {
                atIndex++;
            }

            // no need to search for the parent in this context
            addToParent = nb.Parent;
        }

        // only link the record with its parent if its parent can have that child type and exists
        if (addToParent is not null && record is IChildRecord child && addToParent.CanHaveChild(child))
        {
            // A missing index appends the child after the parent's current children.
            await repo.InsertChildren(addToParent, atIndex ?? addToParent.ChildCount, child.AsReadOnlyArrayOf());
        }
        else if (record is Notebook notebook && addToParent is null)
        {
            await repo.InsertRootNotebooks(atIndex ?? -1, notebook.AsReadOnlyArrayOf());
        }
        else
        {
            // Records that cannot be linked to the given parent, and non-notebooks with no parent,
            // are inserted without a parent link.
            await repo.Insert(record);
        }

        // Runs after whichever of the three insert paths was taken.
        await repo.CommitChanges();

        return true;
    }

    /// <summary>
    /// Creates a TRootData record in the repository with the given defaults and places it under the
    /// single selected node when that node can take it. Returns null when no case is open or the
    /// dialog is cancelled; otherwise it expands the tree to the new record, selects it and returns
    /// it.
    /// </summary>
    protected async Task<TRootData?> AddRecord(string defaultName, string? defaultId = null)
    {
        if (!ViewModelContext.Case.TryHold(out var caseContext))
        {
            return null;
        }

        try
        {
            var record = caseContext.Repository.CreateRecord<TRootData>();

            // set defaults if provided
            record.Name = defaultName;

            if (record is IL1Media m && !string.IsNullOrWhiteSpace(defaultId))
            {
                m.Id = defaultId;
            }

            var selectedItems = TreeItems.SelectedDescendants;
            IParentRecord? recordParent = null;
            int? index = null;

            // set the parent if one record is selected
            if (selectedItems.Count == 1 && record is IChildRecord child)
            {
                // The selected node's attachment, or the node's record when it has none, is tried
                // as the parent first; the node's own record is the fallback. ParentPrimaryKey and
                // index are set from whichever accepts the record.
                recordParent = selectedItems[0].Item?.GetAttachmentOrSelf(false) as IParentRecord;
                if (recordParent is not null && recordParent.CanHaveChild(record))
                {
                    child.ParentPrimaryKey = recordParent.PrimaryKey;
                    index = recordParent.ChildCount;
                }
                else
                {
                    // If neither candidate accepts the record, recordParent can stay set without a
                    // link. TryAddRecord repeats the CanHaveChild check before linking.
                    recordParent = selectedItems[0].Item as IParentRecord;
                    if (recordParent is not null && recordParent.CanHaveChild(record))
                    {
                        child.ParentPrimaryKey = recordParent.PrimaryKey;
                        index = recordParent.ChildCount;
                    }
                }
            }

            if (!await TryAddRecord(record, recordParent, index, caseContext))
            {
                return null;
            }

            // expand the TreeRoot down to the item, and then select the record when it exists
            await TreeRoot.ExpandToRecord(record);
            // The selection is set after expansion, so the new node already exists when it is
            // selected.
            TreeItems.SetItemSelection(record.AsReadOnlyArrayOf());

            return record;
        }
        finally
        {
            caseContext.Dispose();
        }
    }

    /// <summary>
    /// A node is returned when any of the records matches it, which costs records times nodes
    /// checks.
    /// </summary>
    protected virtual IReadOnlyArray<ITreeRecordViewModel> FindNodes(IReadOnlyArray<IRecord> records)
    {
        return TreeRoot.FindDescendants<ITreeRecordViewModel>(d => records.Any(r => IsNodeForRecord(r, d)));
    }

    /// <summary>
    /// A node without a record never matches. Otherwise both the node's attachment and the node's
    /// record are compared.
    /// </summary>
    protected bool IsNodeForRecord(IRecord record, ITreeRecordViewModel? node)
    {
        if (node?.Item is not {  } item)
        {
            return false;
        }

        return record.IsEquivalent(item.GetAttachmentOrSelf(false)) || record.IsEquivalent(item);
    }

    /// <summary>
    /// Dropping follows IsOpened exactly. A reload without force starts only when the tree is
    /// opened and AutoLoad is on.
    /// </summary>
    protected Task OnOpenedChanged()
    {
        // only allow dropping while the tree is opened
        IsDropAllowed = IsOpened;

        // ensure the tree is opened and AutoLoad is set
        if (IsOpened && AutoLoad)
        {
            return Reload(false);
        }

        return Task.CompletedTask;
    }

    protected override void OnViewAppeared()
    {
        base.OnViewAppeared();

        // These subscriptions last only while the view is shown; OnViewDisappeared removes them.
        ViewModelContext.Settings.SortChanged += HandleSortSettingChanged;
        ViewModelContext.Settings.LabelChanged += HandleLabelSettingChanged;

        // Load the tree when the appviewmodel has already been activated
        if (AutoLoad)
        {
            // Runs in the background; a fault is logged instead of being observed by the caller.
            Reload(false)
                .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }
    }

    protected override void OnViewDisappeared()
    {
        // Unsubscribing keeps settings changes from reaching a view that is no longer shown.
        ViewModelContext.Settings.SortChanged -= HandleSortSettingChanged;
        ViewModelContext.Settings.LabelChanged -= HandleLabelSettingChanged;

        base.OnViewDisappeared();
    }

    /// <summary>
    /// Selection changes in a closed or invisible tree skip even the base handling. Otherwise the
    /// summary shows the selected records and the copy and paste states are re-announced.
    /// </summary>
    protected override void OnSelectionChanged()
    {
        if (!IsOpened || !IsVisible)
        {
            return;
        }

        base.OnSelectionChanged();
        SummaryModel.Records = TreeItems.SelectedDescendants.SelectToReadOnlyWhereNotNull(i => i.Item);

        OnPropertyChanged(nameof(CanCopy));
        OnPropertyChanged(nameof(CanPaste));
        OnPropertyChanged(nameof(CanPasteBeforeSelection));
        OnPropertyChanged(nameof(CanPasteAfterSelection));
    }

    /// <summary>
    /// Base handling runs first. Expansion states, the summary and the tree's children are then
    /// cleared. OnOpenedChanged comes last, and when it reloads, Reload finds no case and leaves
    /// the tree empty.
    /// </summary>
    protected override async Task OnCaseClosed(CaseClosedMessage msg)
    {
        await base.OnCaseClosed(msg);

        ViewModelContext.ClearExpandedStates();
        SummaryModel.Clear();
        ((ITreeNode)TreeRoot).ClearChildren();

        await OnOpenedChanged();
    }

    protected override async Task OnCaseOpened(CaseOpenedMessage msg)
    {
        await base.OnCaseOpened(msg);
        // With a case now open, OnOpenedChanged reloads only when the tree is opened and AutoLoad
        // is on.
        await OnOpenedChanged();
    }

    private void EnsureMinimumLabel()
    {
        // If any level has no label fields at all, Barcode is added to all four levels. Example:
        // L3 is None and the others are Name, so afterwards every level includes Barcode and L1
        // becomes Name plus Barcode.
        if (ViewModelContext.Settings.L1LabelFields == MediaLabelField.None ||
            ViewModelContext.Settings.L2LabelFields == MediaLabelField.None ||
            ViewModelContext.Settings.L3LabelFields == MediaLabelField.None ||
            ViewModelContext.Settings.L4LabelFields == MediaLabelField.None)
        {
            ViewModelContext.Settings.L1LabelFields |= MediaLabelField.Barcode;
            ViewModelContext.Settings.L2LabelFields |= MediaLabelField.Barcode;
            ViewModelContext.Settings.L3LabelFields |= MediaLabelField.Barcode;
            ViewModelContext.Settings.L4LabelFields |= MediaLabelField.Barcode;
        }

        OnPropertyChanged(nameof(MediaLabelHasBarcode));
    }

    /// <summary>
    /// Exceptions are logged and not rethrown, so a failing binding does not escape the settings
    /// event.
    /// </summary>
    private void HandleLabelSettingChanged(object? sender, EventArgs e)
    {
        // ensure all of the labels are updated
        try
        {
            OnPropertyChanged(nameof(L1LabelHasBarcode));
            OnPropertyChanged(nameof(MediaLabelHasName));
            OnPropertyChanged(nameof(L2LabelHasBatesNumber));
        }
        catch (Exception exc)
        {
            exc.Handle(LogAspect.MediaTree_Options, false);
        }
    }

    /// <summary>
    /// Errors are logged instead of thrown, because this runs as a settings event handler.
    /// </summary>
    private void HandleSortSettingChanged(object? sender, EventArgs e)
    {
        try
        {
            // need to re-initialize the collection view so the sort order is refreshed
            TreeRoot.RefreshSorter();

            OnPropertyChanged(nameof(IsL1SortedAscending));
            OnPropertyChanged(nameof(IsL1SortedDescending));
        }
        catch (Exception exc)
        {
            exc.Handle(LogAspect.MediaTree_Options, false);
        }
    }

    /// <summary>
    /// Toggles the Barcode flag on level 1 only; the equality guard skips writing an unchanged
    /// value.
    /// </summary>
    public bool L1LabelHasBarcode
    {
        get => ViewModelContext.Settings.L1LabelFields.HasFlag(MediaLabelField.Barcode);
        set
        {
            if (L1LabelHasBarcode == value)
            {
                return;
            }

            ViewModelContext.Settings.L1LabelFields = value
                ? ViewModelContext.Settings.L1LabelFields | MediaLabelField.Barcode
                : ViewModelContext.Settings.L1LabelFields & ~MediaLabelField.Barcode;
        }
    }

    /// <summary>
    /// Reads true when any level shows barcodes; the setter adds or removes Barcode on all four
    /// levels. Example: every level shows only Barcode and the setter gets false, so all levels
    /// become None; EnsureMinimumLabel then adds Barcode back everywhere, and the getter reads true
    /// again.
    /// </summary>
    public bool MediaLabelHasBarcode
    {
        get => ViewModelContext.Settings.L1LabelFields.HasFlag(MediaLabelField.Barcode)
               || ViewModelContext.Settings.L2LabelFields.HasFlag(MediaLabelField.Barcode)
               || ViewModelContext.Settings.L3LabelFields.HasFlag(MediaLabelField.Barcode)
               || ViewModelContext.Settings.L4LabelFields.HasFlag(MediaLabelField.Barcode);
        set
        {
            if (value)
            {
                ViewModelContext.Settings.L1LabelFields |= MediaLabelField.Barcode;
                ViewModelContext.Settings.L2LabelFields |= MediaLabelField.Barcode;
                ViewModelContext.Settings.L3LabelFields |= MediaLabelField.Barcode;
                ViewModelContext.Settings.L4LabelFields |= MediaLabelField.Barcode;
            }
            else
            {
                ViewModelContext.Settings.L1LabelFields &= ~MediaLabelField.Barcode;
                ViewModelContext.Settings.L2LabelFields &= ~MediaLabelField.Barcode;
                ViewModelContext.Settings.L3LabelFields &= ~MediaLabelField.Barcode;
                ViewModelContext.Settings.L4LabelFields &= ~MediaLabelField.Barcode;
            }

            // assign the minimum barcode so that no tree records lack it
            EnsureMinimumLabel();
            
            OnPropertyChanged(nameof(MediaLabelHasBarcode));
        }
    }

    /// <summary>
    /// Same pattern for Name. Clearing Name on a level that showed only Name leaves it None, so
    /// EnsureMinimumLabel adds Barcode to all levels.
    /// </summary>
    public bool MediaLabelHasName
    {
        get => ViewModelContext.Settings.L1LabelFields.HasFlag(MediaLabelField.Name)
               || ViewModelContext.Settings.L2LabelFields.HasFlag(MediaLabelField.Name)
               || ViewModelContext.Settings.L3LabelFields.HasFlag(MediaLabelField.Name)
               || ViewModelContext.Settings.L4LabelFields.HasFlag(MediaLabelField.Name);
        set
        {
            if (value)
            {
                ViewModelContext.Settings.L1LabelFields |= MediaLabelField.Name;
                ViewModelContext.Settings.L2LabelFields |= MediaLabelField.Name;
                ViewModelContext.Settings.L3LabelFields |= MediaLabelField.Name;
                ViewModelContext.Settings.L4LabelFields |= MediaLabelField.Name;
            }
            else
            {
                ViewModelContext.Settings.L1LabelFields &= ~MediaLabelField.Name;
                ViewModelContext.Settings.L2LabelFields &= ~MediaLabelField.Name;
                ViewModelContext.Settings.L3LabelFields &= ~MediaLabelField.Name;
                ViewModelContext.Settings.L4LabelFields &= ~MediaLabelField.Name;
            }

            // assign the minimum barcode so that no tree records lack a label
            EnsureMinimumLabel();
            
            OnPropertyChanged(nameof(MediaLabelHasName));
        }
    }

    /// <summary>
    /// Toggles Bates numbering on level 2 only. EnsureMinimumLabel and the notification run even
    /// when the value did not change.
    /// </summary>
    public bool L2LabelHasBatesNumber
    {
        get => ViewModelContext.Settings.L2LabelFields.HasFlag(MediaLabelField.BatesNumber);
        set
        {
            if (L2LabelHasBatesNumber != value)
            {
                ViewModelContext.Settings.L2LabelFields = value
                    ? ViewModelContext.Settings.L2LabelFields | MediaLabelField.BatesNumber
                    : ViewModelContext.Settings.L2LabelFields & ~MediaLabelField.BatesNumber;
            }
            
            // assign the minimum barcode so that no tree records lack it
            EnsureMinimumLabel();
            OnPropertyChanged(nameof(L2LabelHasBatesNumber));
        }
    }

    /// <summary>
    /// Acts like a radio option: only true is applied, and repeating the current choice does
    /// nothing. Coming from a date sort, direction is first forced to ascending. Example: Modified
    /// descending becomes Name ascending.
    /// </summary>
    public bool IsL1SortedOnName
    {
        get => ViewModelContext.Settings.L1SortField == MediaSortField.Name;
        set
        {
            if (!value || value == IsL1SortedOnName)
            {
                return;
            }

            if (!CanSortByAlphanumeric)
            {
                IsL1SortedAscending = true;
            }

            ViewModelContext.Settings.L1SortField = MediaSortField.Name;

            // see the setter of OblaRoSettings.L1SortField
            OnPropertyChanged(nameof(IsL1SortedOnName));
            // Every sort-field option and both capability flags depend on L1SortField, so all are
            // re-announced together.
            OnPropertyChanged(nameof(IsL1SortedOnBarcode));
            OnPropertyChanged(nameof(IsL1SortedOnLastModified));
            OnPropertyChanged(nameof(IsL1SortedOnDateAdmitted));
            OnPropertyChanged(nameof(CanSortByAlphanumeric));
            OnPropertyChanged(nameof(CanSortByDate));
        }
    }

    /// <summary>
    /// Same as IsL1SortedOnName, for barcode sorting.
    /// </summary>
    public bool IsL1SortedOnBarcode
    {
        get => ViewModelContext.Settings.L1SortField == MediaSortField.Barcode;
        set
        {
            if (!value || value == IsL1SortedOnBarcode)
            {
                return;
            }

            if (!CanSortByAlphanumeric)
            {
                IsL1SortedAscending = true;
            }

            ViewModelContext.Settings.L1SortField = MediaSortField.Barcode;

            // see the setter of OblaRoSettings.L1SortField
            OnPropertyChanged(nameof(IsL1SortedOnName));
            OnPropertyChanged(nameof(IsL1SortedOnBarcode));
            OnPropertyChanged(nameof(IsL1SortedOnLastModified));
            OnPropertyChanged(nameof(IsL1SortedOnDateAdmitted));
            OnPropertyChanged(nameof(CanSortByAlphanumeric));
            OnPropertyChanged(nameof(CanSortByDate));
        }
    }

    /// <summary>
    /// Coming from a name or barcode sort, direction is first forced to descending before the field
    /// switches to Modified.
    /// </summary>
    public bool IsL1SortedOnLastModified
    {
        get => ViewModelContext.Settings.L1SortField == MediaSortField.Modified;
        set
        {
            if (!value || value == IsL1SortedOnLastModified)
            {
                return;
            }

            if (!CanSortByDate)
            {
                IsL1SortedDescending = true;
            }

            ViewModelContext.Settings.L1SortField = MediaSortField.Modified;

            // see the setter of OblaRoSettings.L1SortField
            OnPropertyChanged(nameof(IsL1SortedOnName));
            OnPropertyChanged(nameof(IsL1SortedOnBarcode));
            OnPropertyChanged(nameof(IsL1SortedOnLastModified));
            OnPropertyChanged(nameof(IsL1SortedOnDateAdmitted));
            OnPropertyChanged(nameof(CanSortByAlphanumeric));
            OnPropertyChanged(nameof(CanSortByDate));
        }
    }

    /// <summary>
    /// Same as IsL1SortedOnLastModified, for the admitted date.
    /// </summary>
    public bool IsL1SortedOnDateAdmitted
    {
        get => ViewModelContext.Settings.L1SortField == MediaSortField.AdmittedDate;
        set
        {
            if (!value || value == IsL1SortedOnDateAdmitted)
            {
                return;
            }

            if (!CanSortByDate)
            {
                IsL1SortedDescending = true;
            }

            ViewModelContext.Settings.L1SortField = MediaSortField.AdmittedDate;

            // see the setter of OblaRoSettings.L1SortField
            OnPropertyChanged(nameof(IsL1SortedOnName));
            OnPropertyChanged(nameof(IsL1SortedOnBarcode));
            OnPropertyChanged(nameof(IsL1SortedOnLastModified));
            OnPropertyChanged(nameof(IsL1SortedOnDateAdmitted));
            OnPropertyChanged(nameof(CanSortByAlphanumeric));
            OnPropertyChanged(nameof(CanSortByDate));
        }
    }

    /// <summary>
    /// Ascending and descending are two views of one setting, so each setter notifies both.
    /// </summary>
    public bool IsL1SortedAscending
    {
        get => ViewModelContext.Settings.IsL1SortAscending;
        set
        {
            ViewModelContext.Settings.IsL1SortAscending = value;

            // see the setter of OblaRoSettings.IsL1SortAscending
            OnPropertyChanged(nameof(IsL1SortedDescending));
            OnPropertyChanged(nameof(IsL1SortedAscending));
        }
    }

    public bool IsL1SortedDescending
    {
        get => !ViewModelContext.Settings.IsL1SortAscending;
        set
        {
            ViewModelContext.Settings.IsL1SortAscending = !value;

            // see the setter of OblaRoSettings.IsL1SortAscending
            OnPropertyChanged(nameof(IsL1SortedAscending));
            OnPropertyChanged(nameof(IsL1SortedDescending));
        }
    }

    /// <summary>
    /// Reflects the current sort field, so the sort-field setters use it to tell whether they are
    /// switching between the alphanumeric and date groups.
    /// </summary>
    public bool CanSortByAlphanumeric
    {
        get => CanSort && (IsL1SortedOnBarcode || IsL1SortedOnName);
    }

    public bool CanSortByDate
    {
        get => CanSort && (IsL1SortedOnLastModified || IsL1SortedOnDateAdmitted);
    }

    public bool CanSortByAdmitted
    {
        // Depends only on whether TRootData implements IAdmittableRecord, so it is fixed for a
        // concrete tree type apart from CanSort.
        get => CanSort && typeof(IAdmittableRecord).IsAssignableFrom(typeof(TRootData));
    }

    public bool CanSort
    {
        get => _canSort;
        set
        {
            // Notifier.SetProperty returns false for an unchanged value, so no dependent
            // notifications are raised then.
            if (!Notifier.SetProperty(ref _canSort, value, out _, true))
            {
                return;
            }

            OnPropertyChanged(nameof(CanSortByAlphanumeric));
            OnPropertyChanged(nameof(CanSortByDate));
            OnPropertyChanged(nameof(CanSortByAdmitted));
            OnPropertyChanged(nameof(CanSort));
        }
    }

    public bool IsOpened
    {
        get => _isOpened;
        set
        {
            // Changing the flag starts OnOpenedChanged without awaiting it and logs any fault.
            // IsDropAllowed is updated before the IsOpened notification.
            if (!Notifier.SetProperty(ref _isOpened, value, out _, true))
            {
                return;
            }

            // do not await the method
            OnOpenedChanged()
                .HandleFaulted(LogAspect.Tasks_BackgroundOperation);

            OnPropertyChanged(nameof(IsOpened));
        }
    }

    public bool AutoLoad
    {
        get => _autoLoad;
        set
        {
            if (!Notifier.SetProperty(ref _autoLoad, value, out _, true))
            {
                return;
            }

            // Turning AutoLoad on starts a reload at once; turning it off leaves the loaded tree
            // as it is.
            if (value)
            {
                Reload(false)
                    .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            }

            OnPropertyChanged(nameof(AutoLoad));
        }
    }

    public bool CanCopy
    {
        get => SelectedItems.Count > 0;
    }

    public bool CanCopyAnnotations
    {
        // True only for exactly one selected page that has children; a null ChildCount compares as
        // false.
        get => SelectedItems.OfType<Page>().ToReadOnly().Count == 1 && SelectedItems.OfType<Page>().FirstOrDefault()?.ChildCount > 0;
    }

    public bool CanPasteAnnotations
    {
        get => CanPaste;
    }

    public bool CanCopyClips
    {
        get => SelectedItems.OfType<AudiovisualSegment>().ToReadOnly().Count == 1 && SelectedItems.OfType<AudiovisualSegment>().FirstOrDefault()?.ChildCount > 0;
    }

    public bool CanPasteClips
    {
        // Clip pasting uses the general CanPaste result.
        get => CanPaste;
    }

    /// <summary>
    /// Uses the same target and end-of-children index as PasteIntoSelection, so the command is
    /// enabled only when that node would accept the clipboard's case records.
    /// </summary>
    public bool CanPaste
    {
        get 
        {
            if (!ViewModelContext.Clipboard.HasRecords)
            {
                return false;
            }

            var items = SelectedItems;
            if (items.Count == 0)
            {
                return false;
            }

            var result = ViewModelContext.Clipboard.GetRecords();
            var records = result.Value.ToReadOnly().OfType<ICaseRecord>().ToReadOnly();

            if (records.Count == 0)
            {
                return false;
            }
            
            // get the current selection from the tree
            var target = TreeItems.SelectedDescendants.FirstOrDefault();

            // do not allow pasting into a non-parent item
            if (target?.GetParentForChildItems() is IParentRecord targetParent)
            {
                // indicate whether the target is allowed to accept the record at the selected index
                var index = targetParent.ChildCount;
                return target.CanAcceptPaste(index, records);
            }

            return false;
        }
    }

    /// <summary>
    /// True when the clipboard has records and every selected item is a child record; the insertion
    /// target is not consulted.
    /// </summary>
    public bool CanPasteBeforeSelection
    {
        get
        {
            if (!ViewModelContext.Clipboard.HasRecords)
            {
                return false;
            }

            var items = SelectedItems;
            if (items.Count <= 0)
            {
                return false;
            }

            return items.All(i => i is IChildRecord);
        }
    }

    /// <summary>
    /// Same rule as CanPasteBeforeSelection.
    /// </summary>
    public bool CanPasteAfterSelection
    {
        get
        {
            if (!ViewModelContext.Clipboard.HasRecords)
            {
                return false;
            }

            var items = SelectedItems;
            if (items.Count <= 0)
            {
                return false;
            }

            return items.All(i => i is IChildRecord);
        }
    }

    public virtual IMediaLabelSettings LabelSettings
    {
        get => ViewModelContext.Settings;
    }

    /// <summary>
    /// The casts narrow the base-class members to the concrete types this class works with.
    /// </summary>
    public TreeRecordList TreeItems
    {
        get => (TreeRecordList) base.TreeItems;
    }

    public IMediaTreeContextBase<TRootData> ViewModelContext
    {
        get => (IMediaTreeContextBase<TRootData>) base.ViewModelContext;
    }

    /// <summary>
    /// Explicit interface implementation, so IMediaTreeViewModel callers get the same context
    /// through the interface type.
    /// </summary>
    IMediaTreeContext IMediaTreeViewModel.ViewModelContext
    {
        get => ViewModelContext;
    }

    /// <summary>
    /// Created once in the constructor and kept for the view model's lifetime; it is cleared on
    /// case close, not replaced.
    /// </summary>
    public IMediaSummaryViewModel SummaryModel { get; }
}
