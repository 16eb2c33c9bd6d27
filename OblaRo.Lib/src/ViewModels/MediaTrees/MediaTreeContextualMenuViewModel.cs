/*
 * Backs the context menu of the media tree. Before the menu shows, PrepareForShowOverride resets
 * every flag through PrepareDefaultOptions and stamps the tree selection on all command parameters
 * through PrepareSelection. It then switches items on through PrepareNotebookOptions or
 * PrepareMediaOptions, depending on what is selected. The public Task methods are the menu
 * actions: most hold the open case, resolve notebook entries to their attachments through
 * GetSelectedRecords, and write through one repository. Highlighter and auto-advance edits are
 * stored only when the view disappears, when CommitChanges compares them with the values prepared
 * at show time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Humanizer;
using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.IO.Import;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels.Presentation;
using OblaRo.Commands;
using OblaRo.Commands.Presentation;
using OblaRo.Settings;

namespace OblaRo.ViewModels.MediaTrees
{
    /// <summary>
    /// Registered per dependency, so each resolved menu model keeps its own SelectedRecords,
    /// prepared lists and ChangedProperties. None of this state is shared with another instance.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency,
        typeof(IMediaTreeContextualMenuViewModel))]
    public class MediaTreeContextualMenuViewModel
        : ContextualMenuViewModel,
          IMediaTreeContextualMenuViewModel
    {
        #region Events

        /// <summary>
        /// Records a property name in ChangedProperties so CommitChanges can tell which menu values
        /// the user touched. Only the IsAutoAdvance and AutoAdvanceWaitTime setters call it, and
        /// only after their value really changed. A null name is ignored. Names may repeat, since
        /// readers only test Contains.
        /// </summary>
        protected void LogPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (propertyName != null)
            {
                ChangedProperties.Add(propertyName);
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Fills the notebook submenu on demand. PrepareForShowOverride leaves a single placeholder
        /// item whose Item is null, so the first call after each show passes the check below and
        /// loads. Once the real top-level notebooks are in place, later calls return at once
        /// without touching the case.
        /// </summary>
        public async Task LoadNotebooks()
        {
            var notebooks = _notebooks ?? ReadOnlyArray<NotebookMenuItemViewModel>.Empty;
            if (notebooks.Count > 0 && notebooks[0].Item != null)
            {
                // Notebooks are already loaded
                return;
            }

            // On success the hold taken here is not disposed by this method. It is handed to the
            // background task below, which disposes it after the child load ends, so the
            // repository stays usable after this method has returned.
            if (!ViewModelContext.Case.TryHold(out var caseContext))
            {
                 return; 
            }

            var presentationContext = ViewModelContext.NavigationService.Presentation;
            notebooks = await NotebookMenuItemViewModel.Load(
                null,
                caseContext.Repository,
                presentationContext);

            // Top-level items are published before their children load, so the submenu can show
            // them while container children are still being read in the background.
            Notebooks = notebooks;
            // The caller does not wait for the children: the task is started and left running, and
            // any exception it throws is only logged through HandleFaulted.
            Task.Run(async () =>
            {
                try
                {
                    await NotebookMenuItemViewModel.LoadChildren(
                        notebooks, 
                        containersOnly: true, 
                        repo: caseContext.Repository,
                        presentationContext);
                }
                finally
                {
                    // Releases the hold taken above, also when loading the children throws.
                    caseContext.Dispose();
                }
            }).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        /// <summary>
        /// Turns scrolling off for every prepared designation; see SetScrollingTextVisible.
        /// </summary>
        public Task HideScrollingText()
        {
            return SetScrollingTextVisible(false);
        }

        /// <summary>
        /// Turns scrolling on for every prepared designation; see SetScrollingTextVisible.
        /// </summary>
        public Task ShowScrollingText()
        {
            return SetScrollingTextVisible(true);
        }

        /// <summary>
        /// Applies the scroll-text flag to PreparedDesignations, the designations gathered while
        /// the menu was prepared, rather than re-reading the selection. It uses one read-write
        /// repository that is committed once after the toolkit call. With no case open it does
        /// nothing. An empty list is still passed to the toolkit.
        /// </summary>
        public async Task SetScrollingTextVisible(bool visible)
        {
            if (!ViewModelContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                using (var repo = await caseContext.Repository.OpenReadWrite())
                {
                    await TranscriptToolkit.SetScrollingTextVisible(
                        PreparedDesignations.AsReadOnlyArray(),
                        visible,
                        repo);
                    // Persists the toolkit's edits in one commit after all designations have been
                    // set.
                    await repo.CommitChanges();
                }
            }
        }

        /// <summary>
        /// Merges page ranges of the designation scenes prepared for this menu. Each parent script
        /// is merged on its own, and each merge saves its own changes.
        /// </summary>
        public async Task MergeSelectedPageToPage()
        {
            if (!ViewModelContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                // Waits for PrepareSelectedScriptScenes, so scenes of lists that were collapsed
                // when the menu opened are in PreparedScenes before grouping. Before any
                // preparation the field holds a completed task and this returns at once.
                await _selectedScriptScenesPrepared;
                // Keeps only scenes attached to a Designation and groups them by parent script.
                // Scenes A1 and A2 of script A plus B1 of script B give two merge calls, one with
                // two scenes and one with a single scene.
                var byScript =
                    PreparedScenes
                        .Where(s => s.Attachment is Designation)
                        .GroupBy(s => s.Parent)
                        .ToDictionary(g => g.Key, g => g.ToArray());
                foreach (var kvp in byScript)
                {
                    await TranscriptToolkit.MergePageToPage(
                        kvp.Value.AsReadOnlyArray(),
                        saveChanges: true,
                        caseContext: caseContext);
                }
            }
        }

        /// <summary>
        /// Works on selected scripts, or on scripts attached to selected notebook entries through
        /// GetAttachmentOrSelf. With none of either it returns before taking a case hold.
        /// </summary>
        public async Task RemoveDesignationOverlaps()
        {
            var scripts =
                SelectedRecords
                    .Select(r => r.GetAttachmentOrSelf())
                    .OfType<IScriptRecord>()
                    .ToReadOnly();
            if (scripts.Count == 0)
            {
                return;
            }
            if (!ViewModelContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                // Children are loaded before the toolkit runs, so it sees every scene of each
                // script and not only those already shown in the tree.
                await caseContext.Repository.Read(
                    r => r.LoadChildren(scripts));
                try
                {
                    await TranscriptToolkit.RemoveDesignationOverlaps(scripts, saveChanges: true, caseContext: caseContext);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        /// <summary>
        /// Finds repeated entries inside one selected notebook and its descendant notebooks, asks
        /// for confirmation, and deletes them through the DeleteRecords command.
        /// </summary>
        public async Task RemoveDuplicates()
        {
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                var selectedNotebooks = await GetSelectedRecords<Notebook>(loadChildren: true);
                // Exactly one notebook must resolve from the selection. Zero or several make the
                // action do nothing, without a message.
                if (selectedNotebooks.Count != 1)
                {
                    return;
                }
                var toBeRemoved = new List<Notebook>();
                await caseContext.Repository.Read(r => r.LoadChildren(selectedNotebooks));
                // Visits the selected notebook and every descendant notebook that has children.
                // Duplicates are judged within each notebook separately, so the same media in two
                // different notebooks is kept in both.
                foreach (var notebook in selectedNotebooks.Concat(selectedNotebooks.SelectMany(r => r.FindDescendants<Notebook>(a => a.HasChildren))).ToReadOnly())
                {
                    // The lists are fresh for each notebook. Attached entries are compared by
                    // their attachment's DatabaseId, and native entries without an attachment by
                    // Name. The first occurrence in child order stays and later ones are queued:
                    // children X(id 7), Y(id 9), Z(id 7) queue only Z. Native entries with a null
                    // name are never compared.
                    var usedAssociationIds = new List<DatabaseId>();
                    var mediaNames = new List<string>();
                    foreach (var child in notebook.Children)
                    {
                        var media = child.Attachment;
                        if (media != null)
                        {
                            var mediaId = media.DatabaseId;
                            if (usedAssociationIds.Contains(mediaId))
                            {
                                toBeRemoved.Add(child);
                            }
                            usedAssociationIds.Add(mediaId);
                        }
                        else if (child.IsNative)
                        {
                            if (child.Name != null)
                            {
                                var name = child.Name;
                                if (mediaNames.Contains(name))
                                {
                                    toBeRemoved.Add(child);
                                }
                                mediaNames.Add(name);
                            }
                        }
                    }
                }
                // With nothing to remove the user gets a notice and no dialog appears.
                if (toBeRemoved.Count == 0)
                {
                    ViewModelContext.AppMessenger.Notify("No duplicates found.");
                    return;
                }

                var dialog = NavigationService.CreateMessageDialog();
                // Humanizer's ToQuantity with ShowQuantityAs.None yields only the word, so a count
                // of 1 gives entry and 3 gives entries, next to the number already written in the
                // text.
                dialog.Configure(
                    $"Are you sure to want to remove {toBeRemoved.Count} duplicate " +
                    $"notebook {"entries".ToQuantity(toBeRemoved.Count, ShowQuantityAs.None)}?",
                    title: "Remove Duplicates",
                    yesCaption: "Yes",
                    noCaption: "No");
                dialog.ButtonOrder = MessageBoxButtonOrder.YesNoCancel;
                dialog.Icon = MessageBoxIcon.Question;

                // Any result other than Yes, including No or Cancel, leaves the notebooks
                // untouched.
                if (await dialog.ShowDialog() != DialogResult.Yes)
                {
                    return;
                }

                // The delete command's own prompt is suppressed because the user has just
                // confirmed in the dialog above.
                var deleteRecordsCommandParameter = new OblaRo.Commands.DeleteRecordsCommandParameter
                {
                    Records = toBeRemoved.AsReadOnlyArray(),
                    SuppressConfirmationPrompt = true
                };
                await Commands.DeleteRecords.Execute(deleteRecordsCommandParameter);
                ViewModelContext.AppMessenger.Notify("Removed " + "duplicates".ToQuantity(toBeRemoved.Count));
            }
        }

        /// <summary>
        /// Needs exactly one Document in the resolved selection. The file dialog opens in that
        /// document's folder, filters by the image extensions from the media registration settings,
        /// and allows several files.
        /// </summary>
        public async Task AddPagesToSelected()
        {
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                var docs =
                    await GetSelectedRecords<Document>(loadChildren: true);

                if (docs.Count != 1)
                {
                    return;
                }

                var dir = docs[0].GetAbsoluteFolderPath();
                var fileFilter =
                     new FileFilter("All Page Files", OblaRoContext.AppSettings.MediaRegistration.ImageFileExtensions.ToArray());
                var result = await NavigationService.ShowOpenFileDialog(
                    filter: fileFilter,
                    allowMultiple: true,
                    title: "Add Pages",
                    folderPath: dir);
                // A cancelled dialog or an empty pick adds nothing and shows no message.
                if (!result.Result || result.Paths.Count == 0)
                {
                    return;
                }
                
                // The registrar adds the chosen files as children of the document. The notice
                // counts the picked paths: three files give "Added 3 pages to" followed by the
                // document's label.
                await caseContext.MediaRegistrar
                    .AddChildren(
                        result.Paths,
                        docs[0]);
                ViewModelContext.AppMessenger.Notify(
                    $"Added {"pages".ToQuantity(result.Paths.Count)} to '{docs[0].GetLabel()}'");
            }
        }

        /// <summary>
        /// Same flow as AddPagesToSelected, but for one Audiovisual. It filters by the audiovisual
        /// extensions from settings and adds the chosen files as its segments.
        /// </summary>
        public async Task AddSegmentsToSelected()
        {
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                var audiovisuals =
                    await GetSelectedRecords<Audiovisual>(loadChildren: true);

                if (audiovisuals.Count != 1)
                {
                    return;
                }
                var dir = audiovisuals[0].GetAbsoluteFolderPath();
                var extensions = OblaRoContext.AppSettings.MediaRegistration.AudiovisualFileExtensions.ToArray();
                var fileFilter = new FileFilter("Audiovisual Files", extensions);
                var result = await NavigationService.ShowOpenFileDialog(
                    filter: fileFilter,
                    allowMultiple: true,
                    title: "Add Segments",
                    folderPath: dir);
                if (!result.Result || result.Paths.Count == 0)
                {
                    return;
                }

                await caseContext.MediaRegistrar
                    .AddChildren(
                        result.Paths,
                        audiovisuals[0]);
                ViewModelContext.AppMessenger.Notify(
                    $"Added {"segments".ToQuantity(result.Paths.Count)} to '{audiovisuals[0].GetLabel()}'");
            }
        }

        /// <summary>
        /// The new notebook goes under the selection only when exactly one notebook is selected and
        /// it is not an entry that requires an attachment. In every other case selectedNotebook is
        /// null and the notebook is added at root level.
        /// </summary>
        public async Task AddNotebookToSelected()
        {
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                var selected = await GetSelectedRecords<Notebook>(loadChildren: true);
                var selectedNotebook =
                    selected.Count == 1 &&
                    !selected[0].IsAttachmentRequired
                    ? selected[0]
                    : null;

                var notebook = new Notebook(DataContext)
                {
                    Name = "New Notebook"
                };
                // Goes through the Notebook overload of AddRecord. A null index appends after the
                // parent's existing children.
                await AddRecord(notebook, selectedNotebook, atNotebookIndex: null, caseContext);

                ViewModelContext.AppMessenger.Notify($"Added '{notebook.GetLabel()}'");
            }
        }

        /// <summary>
        /// Creates a designation script with a fixed Id and name. Through the media overload of
        /// AddRecord it is added to the tree and, when one container notebook is selected, wrapped
        /// in a new entry of that notebook. Otherwise it is only added to the tree.
        /// </summary>
        public async Task AddDesignationScriptToSelected()
        {
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                // Unlike AddNotebookToSelected, children are not loaded here, since only the type
                // and IsAttachmentRequired of the one selected record are needed.
                var selected = await GetSelectedRecords<ICaseRecord>();
                var selectedNotebook =
                    selected.Count == 1 &&
                    selected[0] is Notebook notebook &&
                    !notebook.IsAttachmentRequired
                    ? selected[0] as Notebook
                    : null;
                
                var script = new DesignationScript(DataContext)
                {
                    Id = "DL1",
                    Name = "New Designation List"
                };
                await AddRecord(script, selectedNotebook, atNotebookIndex: null, caseContext);

                ViewModelContext.AppMessenger.Notify($"Added '{script.GetLabel()}'");
            }
        }

        /// <summary>
        /// Same flow as AddDesignationScriptToSelected, creating a media script with its own fixed
        /// Id and name.
        /// </summary>
        public async Task AddMediaScriptToSelected()
        {
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                var selected = await GetSelectedRecords<ICaseRecord>();
                var selectedNotebook =
                    selected.Count == 1 &&
                    selected[0] is Notebook notebook &&
                    !notebook.IsAttachmentRequired
                    ? selected[0] as Notebook
                    : null;
                
                var presentation = new MediaScript(DataContext)
                {
                    Id = "MS1",
                    Name = "New Media Script"
                };
                await AddRecord(presentation, selectedNotebook, atNotebookIndex: null, caseContext);

                ViewModelContext.AppMessenger.Notify($"Added '{presentation.GetLabel()}'");
            }
        }

        /// <summary>
        /// Same flow for a timeline script. The timelines feature flag is not checked here;
        /// PrepareNotebookOptions applies it when enabling the add item.
        /// </summary>
        public async Task AddTimelineScriptToSelected()
        {
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                var selected = await GetSelectedRecords<ICaseRecord>();
                var selectedNotebook =
                    selected.Count == 1 &&
                    selected[0] is Notebook notebook &&
                    !notebook.IsAttachmentRequired
                    ? selected[0] as Notebook
                    : null;

                var script = new TimelineScript(DataContext)
                {
                    Id = "TL1",
                    Name = "New Timeline"
                };
                await AddRecord(script, selectedNotebook, atNotebookIndex: null, caseContext);

                ViewModelContext.AppMessenger.Notify($"Added '{script.GetLabel()}'");
            }
        }

        /// <summary>
        /// Resolves notebook entries to their attachments and needs exactly one script. The
        /// add-media dialog then targets the end of that script, because the index passed is its
        /// current ChildCount.
        /// </summary>
        public async Task AddDesignationsToSelected()
        {
            var scripts =
                SelectedRecords
                    .Select(a => a.GetAttachmentOrSelf())
                    .OfType<IScriptRecord>()
                    .WhereNotNull()
                    .ToReadOnly();

            if (scripts.Count != 1)
            {
                return;
            }

            await AddMediaInternal(scripts[0], scripts[0].ChildCount, AddMediaBy.Designation);
        }

        /// <summary>
        /// Accepts one audiovisual segment or media script, selected directly or attached to a
        /// notebook entry. It opens the add-media dialog in clip mode, appending after the last
        /// child.
        /// </summary>
        public async Task AddClipsToSelected()
        {
            var scripts =
                SelectedRecords
                    .Select(a => a.GetAttachmentOrSelf())
                    .Where(a => a.IsOfAnyType<AudiovisualSegment, MediaScript>())
                    .OfType<IParentRecord>()
                    .ToReadOnly();

            if (scripts.Count != 1)
            {
                return;
            }

            if (!scripts[0].IsOfAnyType<AudiovisualSegment, MediaScript>())
            {
                return;
            }
            await AddMediaInternal(scripts[0], scripts[0].ChildCount, AddMediaBy.Clip);
        }

        /// <summary>
        /// Targets one parent record. A selected media notebook entry is swapped for its attachment
        /// when that attachment is a parent record, so items go into the attached record rather
        /// than the entry. The final target must be a Notebook or MediaScript, and new items go at
        /// its end.
        /// </summary>
        public async Task AddMediaIdsToSelected()
        {
            var selected = SelectedRecords.ToReadOnlyWhereOfType<IParentRecord>();
            if (selected.Count != 1)
            {
                return;
            }

            var item = selected[0];
            if (item is Notebook itemAsNotebook &&
                itemAsNotebook.IsMedia)
            {
                if (itemAsNotebook.Attachment is IParentRecord attachmentAsRecord)
                {
                    item = attachmentAsRecord;
                }
            }
            if (!item.IsOfAnyType<Notebook, MediaScript>())
            {
                return;
            }
            await AddMediaInternal(item, item.ChildCount, AddMediaBy.MediaId);
        }

        /// <summary>
        /// Inserts designations as siblings of one selected scene. The scene's index is read from
        /// the repository and used as the insert position, one higher when after is true. For a
        /// scene at index 3, before gives 3 and pushes the scene down; after gives 4.
        /// </summary>
        public async Task InsertDesignationsAtSelected(bool after)
        {
            var selected = SelectedRecords
                .ToReadOnlyWhereOfType<ISceneRecord>();
            if (selected.Count != 1)
            {
                return;
            }
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                var index = await
                    caseContext.Repository.Read(r =>
                        selected[0].GetChildIndex(r));
                if (after)
                {
                    ++index;
                }

                await AddMediaInternal(selected[0].Parent, index, AddMediaBy.Designation);
            }
        }

        /// <summary>
        /// Same as InsertDesignationsAtSelected, but only a MediaScene or TimelineScene qualifies,
        /// and the dialog opens in clip mode.
        /// </summary>
        public async Task InsertClipsAtSelected(bool after)
        {
            var selected = SelectedRecords
                .Where(r => r is MediaScene || r is TimelineScene)
                .ToReadOnly<ISceneRecord>();
            if (selected.Count != 1)
            {
                return;
            }
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                var index = await
                    caseContext.Repository.Read(r =>
                        selected[0].GetChildIndex(r));
                if (after)
                {
                    ++index;
                }

                await AddMediaInternal(selected[0].Parent, index, AddMediaBy.Clip);
            }
        }

        /// <summary>
        /// This is designated for a MediaScene insertion in a Script Scene and NotebookChild Media in the Notebook Panel.
        /// </summary>
        public async Task InsertMediaIdsAtSelected(bool after)
        {
            // The one selected child must be a Notebook, MediaScene or TimelineScene. The dialog
            // inserts into its parent at the child's index, or one place after it when after is
            // true.
            var selected = SelectedRecords
                .ToReadOnlyWhereOfType<IChildRecord>();
            if (selected.Count != 1)
            {
                return;
            }
            if(!selected[0].IsOfAnyType<Notebook, MediaScene, TimelineScene>())
            {
                return;
            }
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                var index = await
                    caseContext.Repository.Read(r =>
                        selected[0].GetChildIndex(r));
                if (after)
                {
                    ++index;
                }

                await AddMediaInternal(selected[0].Parent, index, AddMediaBy.MediaId);
            }
        }

        /// <summary>
        /// Opens the add-media dialog, built by the injected factory for this case and aimed at
        /// target, the child position index and the source mode by. The method takes its own case
        /// hold, which lasts until the dialog closes.
        /// </summary>
        private async Task AddMediaInternal(
            IParentRecord target,
            int index,
            AddMediaBy by)
        {
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                var vm = _addMediaModelFactory(caseContext);
                vm.TargetRecord = target;
                vm.TargetChildIndex = index;
                vm.SourceType = by;
                await vm.ShowDialog();
            }
        }

        /// <summary>
        /// Inserts a new notebook next to one selected notebook. Root notebooks have no parent
        /// collection to insert into, so their order is rebuilt from the stored DisplayOrder.
        /// Nested notebooks go through AddRecord with an explicit index.
        /// </summary>
        public async Task InsertNotebookAtSelected(bool after)
        {
            var notebooks = SelectedRecords.ToReadOnlyWhereOfType<Notebook>();
            if (notebooks.Count != 1)
            {
                return;
            }
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                var atRootLevel = notebooks[0].Parent == null;
                var notebook = new Notebook(DataContext)
                {
                    Name = "New Notebook"
                };
                var allRootNotebooks = new List<Notebook>();
                if (atRootLevel)
                {
                    // Parent key 0 selects root notebooks. They are read in display order, so list
                    // positions match their current order.
                    var range = new RecordRange(
                        new NotebookParentKeyFilter(0),
                        null)
                    {
                        Order = RecordOrder.ByDisplayOrder()
                    };
                    var readRootNotebooks = await caseContext.Repository.Read(r =>
                        r.Select<Notebook>(range));
                    allRootNotebooks.AddRange(readRootNotebooks);
                    // Finds the selected notebook among the records just read by equivalence
                    // rather than by reference.
                    var index = allRootNotebooks.IndexOfEquivalent(notebooks[0]);
                    if (index >= 0)
                    {
                        if (after)
                        {
                            ++index;
                        }
                        // Roots A, B and C with B selected and after true: index 1 becomes 2, and
                        // the list becomes A, B, New, C.
                        allRootNotebooks.Insert(index, notebook);

                        // The notebook is first added at root with no position. The loop below
                        // then gives every root notebook its place.
                        if (!await AddRecord(notebook, addToNotebook: null, atNotebookIndex: null, caseContext: caseContext))
                        {
                            return;
                        }

                        // Renumbers from 1, so A, B, New and C get 1, 2, 3 and 4. All of them are
                        // written in one call, including the new notebook.
                        var i = 1;
                        foreach (var child in allRootNotebooks)
                        {
                            child.DisplayOrder = i++;
                        }
                        await caseContext.Repository.Write(w => 
                            w.Update(allRootNotebooks.AsReadOnlyArray()));
                    }
                }
                else
                {
                    // Nested case: the selected notebook's index in its parent, plus one for
                    // after, goes to AddRecord, which inserts there and renumbers the siblings.
                    var index = await caseContext.Repository.Read(r =>
                        notebooks[0].GetChildIndex(r));
                    if (after)
                    {
                        ++index;
                    }
                    if (!await AddRecord(notebook, notebooks[0].Parent, atNotebookIndex: index, caseContext: caseContext))
                    {
                        return;
                    }
                }
                
                ViewModelContext.AppMessenger.Notify($"Added '{notebook.GetLabel()}'");
            }
        }

        /// <summary>
        /// Inserts a new designation script as a sibling of the one selected notebook, wrapped in a
        /// new entry of that notebook's parent. A root notebook is refused because there is no
        /// parent notebook to hold the entry.
        /// </summary>
        public async Task InsertDesignationScriptAtSelected(bool after)
        {
            var notebooks = SelectedRecords.ToReadOnlyWhereOfType<Notebook>();
            if (notebooks.Count != 1 || notebooks[0].Parent == null)
            {
                return;
            }
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                var index = await caseContext.Repository.Read(r =>
                    notebooks[0].GetChildIndex(r));
                if (after)
                {
                    ++index;
                }

                var record = new DesignationScript(DataContext)
                {
                    Id = "DL1",
                    Name = "New Designation List"
                };
                await AddRecord(record, notebooks[0].Parent, index, caseContext);

                ViewModelContext.AppMessenger.Notify($"Added '{record.GetLabel()}'");
            }
        }

        /// <summary>
        /// Same flow as InsertDesignationScriptAtSelected, for a media script.
        /// </summary>
        public async Task InsertMediaScriptAtSelected(bool after)
        {
            var notebooks = SelectedRecords.ToReadOnlyWhereOfType<Notebook>();
            if (notebooks.Count != 1 || notebooks[0].Parent == null)
            {
                return;
            }
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                var index = await caseContext.Repository.Read(r =>
                    notebooks[0].GetChildIndex(r));
                if (after)
                {
                    ++index;
                }

                var record = new MediaScript(DataContext)
                {
                    Id = "MS1",
                    Name = "New Media Script"
                };
                await AddRecord(record, notebooks[0].Parent, index, caseContext);

                ViewModelContext.AppMessenger.Notify($"Added '{record.GetLabel()}'");
            }
        }

        /// <summary>
        /// Same flow as InsertDesignationScriptAtSelected, for a timeline script.
        /// </summary>
        public async Task InsertTimelineScriptAtSelected(bool after)
        {
            var notebooks = SelectedRecords.ToReadOnlyWhereOfType<Notebook>();
            if (notebooks.Count != 1 || notebooks[0].Parent == null)
            {
                return;
            }
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                var index = await caseContext.Repository.Read(r =>
                    notebooks[0].GetChildIndex(r));
                if (after)
                {
                    ++index;
                }

                var record = new TimelineScript(DataContext)
                {
                    Id = "TL1",
                    Name = "New Timeline"
                };
                await AddRecord(record, notebooks[0].Parent, index, caseContext);

                ViewModelContext.AppMessenger.Notify($"Added '{record.GetLabel()}'");
            }
        }

        /// <summary>
        /// Creates a root notebook first and fills it only when that add succeeded. The fill runs
        /// through AddSelectedToNotebook, which takes its own case hold.
        /// </summary>
        public async Task AddSelectedToNewNotebook()
        {
            if (!ViewModelContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                var notebook = new Notebook(DataContext)
                {
                    Name = "New Notebook"
                };
                if (!await AddRecord(notebook, addToNotebook: null, atNotebookIndex: null, caseContext: caseContext))
                {
                    return;
                }

                await AddSelectedToNotebook(notebook);
            }
        }

        /// <summary>
        /// Runs on the thread pool. From the tree's current selection it keeps media records and
        /// notebooks, drops anything else, and inserts them into notebook with one repository
        /// write. The notice counts what was inserted: two records give "Added 2 items to" followed
        /// by the notebook's name.
        /// </summary>
        public Task AddSelectedToNotebook(Notebook notebook)
        {
            return TaskHelper
                .InvokeOnThreadPool(async () =>
                {
                    if (!ViewModelContext.Case.TryHold(out var caseContext))
                    {
                        return;
                    }
                    using (caseContext)
                    {
                        // Reads the tree selection when the task runs rather than SelectedRecords.
                        // A media record is kept as is; any other item is kept only if it is a
                        // Notebook.
                        var selected = Target
                            .TreeItems
                            .SelectedDescendants
                            .Select(d =>
                                d.Item is IMediaRecord item
                                    ? item
                                    : (ICaseRecord)(d.Item as Notebook))
                            .WhereNotNull()
                            .ToReadOnly();
                        await caseContext.Repository.Write(w =>
                            w.InsertNotebooks(selected, notebook));

                        ViewModelContext.AppMessenger.Notify(
                            $"Added {"item".ToQuantity(selected.Count)} " +
                            $"to '{notebook.Name}'.");
                    }
                });
        }

        /// <summary>
        /// Builds a scene list from directly selected designation scenes plus every scene of
        /// selected designation scripts, with notebook entries resolved to their attachments. The
        /// list is handed to the toolkit's create operation.
        /// </summary>
        public async Task CreateNewDesignationScriptFromSelected()
        {
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                var selected = Target
                    .TreeItems
                    .SelectedDescendants
                    .Select(d => d.Item is Notebook ts ? ts.Attachment : d.Item)
                    .WhereNotNull()
                    .ToReadOnly();

                // Only scripts whose children are not loaded yet are read, all in one repository
                // call, and none when every script is already loaded.
                var scriptsToLoad = selected
                    .OfType<DesignationScript>()
                    .Where(d => !d.HasLoadedChildren)
                    .ToReadOnly();
                if (scriptsToLoad.Count > 0)
                {
                    await caseContext.Repository.Read(r =>
                        r.LoadChildren(scriptsToLoad));
                }

                var scenes = selected
                    .OfType<DesignationScene>()
                    .Concat(selected
                        .OfType<DesignationScript>()
                        .SelectMany(r => r.Children))
                    .ToReadOnly();

                // The token scopes the toolkit's create operation to this case and is disposed
                // once the run completes.
                using (var token = TranscriptToolkit.CreateDesignationListOp.CreateToken(
                    caseContext))
                {
                    await token.Run(
                        scenes,
                        (i, s) => TranscriptToolkit.CreateNewDesignationScript(i, s));
                }
            }
        }

        /// <summary>
        /// Reorders the children of each selected parent and persists the new order. Only the first
        /// parent's type picks the branch, so every parent of the selection is sorted by the rules
        /// of that branch.
        /// </summary>
        public async Task SortChildrenById()
        {
            var parents = await GetSelectedRecords<IParentRecord>(loadChildren: true);
            if (parents.Count == 0)
            {
                return;
            }
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                // Change notification on each parent is suspended while its children are replaced
                // and renumbered.
                using (parents.BeginNotifySuspensionScopeOnEach())
                {
                    if (parents[0] is IMediaRecord)
                    {
                        using (var repo = await caseContext.Repository.OpenReadWrite())
                        {
                            foreach (var parent in parents)
                            {
                                // Media children sort by BarcodeId, with DisplayOrder breaking
                                // ties, so children with equal ids keep their previous relative
                                // order.
                                var sorted = parent
                                    .Children
                                    .ToReadOnly<IChildMediaRecord>()
                                    .OrderBy(c => c.BarcodeId)
                                    .ThenBy(s => s.DisplayOrder)
                                    .ToReadOnly();

                                // SetItems puts the sorted order in the collection,
                                // ReassignDisplayOrder makes DisplayOrder follow it, and Update
                                // stores those numbers. All parents are committed together after
                                // the loop.
                                parent.Children.SetItems(sorted);
                                parent.Children.ReassignDisplayOrder();
                                await repo.Update(sorted);
                            }
                            await repo.CommitChanges();
                        }
                    }
                    else
                    {
                        using (var notebookRepo = await caseContext.Repository.OpenReadWrite())
                        {
                            foreach (var parent in parents)
                            {
                                // Notebook branch: entries with attachments come first, sorted by
                                // the attached record's barcode through BarcodeComparer. Container
                                // notebooks follow, sorted by name ignoring case, so containers
                                // Zeta and alpha end up after all attached entries, with alpha
                                // before Zeta.
                                var children = parent.Children.ToReadOnly<Notebook>();
                                var containers =
                                    children
                                        .Where(c => !c.IsAttachmentRequired)
                                        .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                                        .ThenBy(c => c.DisplayOrder)
                                        .ToReadOnly();
                                var notebooks =
                                    children
                                        .Where(c => c.IsAttachmentRequired)
                                        .OrderBy(c => c.Attachment?.Barcode, BarcodeComparer.Default)
                                        .ThenBy(c => c.DisplayOrder)
                                        .ToReadOnly();
                                var sorted = ReadOnlyArray.Create(notebooks, containers);

                                parent.Children.SetItems(sorted);
                                parent.Children.ReassignDisplayOrder();
                                await notebookRepo.Update(sorted);
                            }
                            await notebookRepo.CommitChanges();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same structure as SortChildrenById. Media children are ordered by Name with the default
        /// string comparer, and notebook children use the three groups below.
        /// </summary>
        public async Task SortChildrenByName()
        {
            var parents = await GetSelectedRecords<IParentRecord>(loadChildren: true);
            if (parents.Count == 0)
            {
                return;
            }
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                using (parents.BeginNotifySuspensionScopeOnEach())
                {
                    if (parents[0] is IMediaRecord)
                    {
                        using (var repo = await caseContext.Repository.OpenReadWrite())
                        {
                            foreach (var parent in parents)
                            {
                                var sorted = parent
                                    .Children
                                    .ToReadOnly<IChildMediaRecord>()
                                    .OrderBy(c => c.Name)
                                    .ThenBy(s => s.DisplayOrder)
                                    .ToReadOnly();

                                parent.Children.SetItems(sorted);
                                parent.Children.ReassignDisplayOrder();
                                await repo.Update(sorted);
                            }
                            await repo.CommitChanges();
                        }
                    }
                    else
                    {
                        using (var notebookRepo = await caseContext.Repository.OpenReadWrite())
                        {
                            foreach (var parent in parents)
                            {
                                // Notebook children fall into three groups, in this output order:
                                // attached entries by attachment name, native transcripts by the
                                // file name of their absolute path, then other containers by name.
                                // Each group compares case-insensitively and breaks ties by
                                // DisplayOrder.
                                var children = parent.Children.ToReadOnly<Notebook>();
                                var containers =
                                    children
                                        .Where(c => !c.IsAttachmentRequired && !c.IsNative)
                                        .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                                        .ThenBy(c => c.DisplayOrder)
                                        .ToReadOnly();
                                var transcripts =
                                    children
                                        .Where(c => !c.IsAttachmentRequired && c.IsNative)
                                        .OrderBy(c => System.IO.Path.GetFileName(c.GetAbsoluteNativeFilePath()), StringComparer.OrdinalIgnoreCase)
                                        .ThenBy(c => c.DisplayOrder)
                                        .ToReadOnly();
                                var notebooks =
                                    children
                                        .Where(c => c.IsAttachmentRequired)
                                        .OrderBy(c => c.Attachment?.Name, StringComparer.OrdinalIgnoreCase)
                                        .ThenBy(c => c.DisplayOrder)
                                        .ToReadOnly();
                                var sorted = ReadOnlyArray.Create(
                                    notebooks, transcripts, containers);

                                parent.Children.SetItems(sorted);
                                parent.Children.ReassignDisplayOrder();
                                await notebookRepo.Update(sorted);
                            }
                            await notebookRepo.CommitChanges();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Orders the children of every selected parent by ModifiedOn, oldest first, with
        /// DisplayOrder breaking ties. There is no branch by record type; one repository is
        /// committed after all parents.
        /// </summary>
        public async Task SortChildrenByDate()
        {
            var parents = await GetSelectedRecords<IParentRecord>(loadChildren: true);
            if (parents.Count == 0)
            {
                return;
            }
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                using (var repo = await caseContext.Repository.OpenReadWrite())
                {
                    using (parents.BeginNotifySuspensionScopeOnEach())
                    {
                        foreach (var parent in parents)
                        {
                            var sorted = parent
                                .Children
                                .ToReadOnly<IChildRecord>()
                                .OrderBy(c => c.ModifiedOn)
                                .ThenBy(c => c.DisplayOrder)
                                .ToReadOnly();

                            parent.Children.SetItems(sorted);
                            parent.Children.ReassignDisplayOrder();
                            await repo.Update(sorted);
                        }
                        await repo.CommitChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Within each selected script, scenes attached to designations come first, ordered by the
        /// limit's highlighter id, and other scenes follow in their previous order. A designation
        /// without a limit or highlighter has a null key, which orders before any id.
        /// </summary>
        public async Task SortChildrenByHighlighter()
        {
            var scripts = await GetSelectedRecords<IScriptRecord>(loadChildren: true);
            if (scripts.Count == 0)
            {
                return;
            }
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                using (var repo = await caseContext.Repository.OpenReadWrite())
                {
                    using (scripts.BeginNotifySuspensionScopeOnEach())
                    {
                        foreach (var script in scripts)
                        {
                            var children = script.Children.ToReadOnly<ISceneRecord>();
                            var hasHighlighter = children
                                .Where(s =>
                                    s.Attachment is Designation)
                                .OrderBy(s =>
                                    (s.Attachment as Designation)?.Limit?.HighlighterId)
                                .ThenBy(s => s.DisplayOrder)
                                .ToReadOnly();
                            var hasNoHighlighter = children
                                .Where(s =>
                                    !(s.Attachment is Designation))
                                .OrderBy(s => s.DisplayOrder)
                                .ToReadOnly();
                            var sorted = ReadOnlyArray.Create(
                                hasHighlighter, hasNoHighlighter);

                            script.Children.SetItems(sorted);
                            // The renumbered children returned by ReassignDisplayOrder are what
                            // gets written, rather than the sorted array.
                            sorted = script.Children.ReassignDisplayOrder().ToReadOnly<ISceneRecord>();
                            await repo.Update(sorted);
                        }
                        await repo.CommitChanges();
                    }
                }
            }
        }

        /// <summary>
        /// The three flags choose the sort keys passed to the OrderBy extension. Deposition order
        /// is fetched from the toolkit only when byDeposition is set; otherwise the dictionary
        /// stays null and each script sorts with an empty deposition list.
        /// </summary>
        public async Task SortChildDesignationScenes(
            bool byDeposition,
            bool byHighlighter,
            bool byPageLine)
        {
            var scripts = await GetSelectedRecords<IScriptRecord>(loadChildren: true);
            if (scripts.Count == 0)
            {
                return;
            }
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                Dictionary<IScriptRecord, List<Deposition>> allDepositions = null;
                if (byDeposition)
                {
                    allDepositions = await
                        TranscriptToolkit.GetDepositionOrder(scripts, caseContext);
                }

                // Scenes of all scripts are collected and written in a single repository Write
                // after the loop, rather than one write per script.
                var updatedScenes = new List<ISceneRecord>();
                using (scripts.BeginNotifySuspensionScopeOnEach())
                {
                    foreach (var script in scripts)
                    {
                        var depositions = allDepositions?[script] ?? new List<Deposition>();
                        var scenes = script
                            .Children
                            .OfType<ISceneRecord>()
                            .OrderBy(
                                depositions,
                                byHighlighter,
                                byPageLine)
                            .ToReadOnly();
                        script.Children.SetItems(scenes);
                        scenes = script.Children.ReassignDisplayOrder().ToReadOnly<ISceneRecord>();
                        updatedScenes.AddRange(scenes);
                    }

                    await caseContext.Repository.Write(w =>
                        w.Update(updatedScenes.AsReadOnlyArray()));
                }
            }
        }

        /// <summary>
        /// Adds a notebook to the tree and, when addToNotebook is given, places it among that
        /// parent's children. Parent is assigned before the tree add. Returns false when the tree
        /// refuses the add, and true otherwise.
        /// </summary>
        protected async Task<bool> AddRecord(Notebook notebook, Notebook addToNotebook, int? atNotebookIndex, ICaseContext caseContext)
        {
            notebook.Parent = addToNotebook;
            if (!await Target.TryAddRecord(notebook, addToNotebook, atNotebookIndex, caseContext))
            {
                return false;
            }

            // At root level the tree add is all that is needed.
            if (addToNotebook == null)
            {
                return true;
            }

            using (var repo = await caseContext.Repository.OpenReadWrite())
            {
                await addToNotebook.LoadChildren(repo);
                
                // A null index appends. The parent's children are loaded first, so the index
                // counts all existing children.
                var index = atNotebookIndex ?? addToNotebook.ChildCount;
                addToNotebook.Children.Insert(index, notebook);

                // Renumbers the siblings and writes them together with the parent, leaving out the
                // new notebook itself. Children a and b with index 1 become a, new, b, and then a,
                // b and the parent are updated.
                var updated = addToNotebook
                    .Children
                    .ReassignDisplayOrder()
                    .Except(notebook.Yield())
                    .Append(addToNotebook)
                    .ToReadOnly();
                await repo.Update(updated);
                await repo.CommitChanges();
            }

            return true;
        }

        /// <summary>
        /// Adds the media record to the tree with no parent or position. When a notebook is given,
        /// it then links the media through a new notebook entry whose ParentId is that notebook's
        /// AutoId and whose Attachment is the media. The entry is inserted at atNotebookIndex, or
        /// at the end.
        /// </summary>
        protected async Task<bool> AddRecord(IMediaRecord media, Notebook addToNotebook, int? atNotebookIndex, ICaseContext caseContext)
        {
            if (!await Target.TryAddRecord(media, null, null, caseContext))
            {
                return false;
            }

            if (addToNotebook == null)
            {
                return true;
            }

            Guard.IsNotNull(addToNotebook, nameof(addToNotebook));
            Guard.IsNotNull(media, nameof(media));

            using (var repo = await caseContext.Repository.OpenReadWrite())
            {
                // The parent's notifications are suspended while the entry is inserted. The commit
                // follows outside that scope.
                using (addToNotebook.BeginNotifySuspensionScope())
                {
                    var notebook = new Notebook(DataContext)
                    {
                        ParentId = addToNotebook.AutoId,
                        Attachment = media
                    };

                    var index = atNotebookIndex ?? addToNotebook.ChildCount;

                    Guard.IsNotNull(notebook, nameof(notebook));
                    await repo.InsertChildren(
                        addToNotebook,
                        index,
                        notebook.AsReadOnlyArrayOf());
                }
                await repo.CommitChanges();
            }

            return true;
        }

        /// <summary>
        /// Sorts each selected segment's clips by begin time, then end time, then previous
        /// DisplayOrder. Clips spanning 5 to 9 and 5 to 7 order as 5 to 7 first.
        /// </summary>
        public async Task SortClipsByTimecode()
        {
            var segments = await GetSelectedRecords<AudiovisualSegment>(loadChildren: true);
            if (segments.Count == 0)
            {
                return;
            }
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                using (var repo = await caseContext.Repository.OpenReadWrite())
                {
                    foreach (var segment in segments)
                    {
                        var sorted = segment
                            .Children
                            .ToReadOnly()
                            .OrderBy(c => c.TimeRange.Begin)
                            .ThenBy(c => c.TimeRange.End)
                            .ThenBy(s => s.DisplayOrder)
                            .ToReadOnly();

                        segment.Children.SetItems(sorted);
                        segment.Children.ReassignDisplayOrder();
                        await repo.Update(sorted);
                    }
                    await repo.CommitChanges();
                }
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Items of the notebook submenu. A lone item with a null Item marks the submenu as not yet
        /// loaded for LoadNotebooks.
        /// </summary>
        private IReadOnlyArray<NotebookMenuItemViewModel> _notebooks;        
        /// <summary>
        /// Background work of PrepareSelectedScriptScenes for the current menu. It starts
        /// completed, so awaiting it before any preparation returns at once.
        /// </summary>
        private Task _selectedScriptScenesPrepared = Task.CompletedTask;
        /// <summary>
        /// Builds the add-media dialog for a given case context; used only by AddMediaInternal.
        /// </summary>
        private readonly Func<ICaseContext, IAddMediaRecordViewModel> _addMediaModelFactory;

        protected ITranscriptToolkit TranscriptToolkit { get; }
        protected IDataContext DataContext { get; }

        private bool _canSetTargetNotebook;
        private bool _canAddVarious;
        private bool _canInsertVarious;
        private bool _canInsertDesignations;
        private bool _canAddPages;
        private bool _canAddSegments;
        private bool _canAddClips;
        private bool _canAddToNotebook;
        private bool _canCleanupDocuments;
        private bool _canRenumberIds;
        private bool _canOptimizePdf;
        private bool _canOptimizeVideo;
        private bool _canOptimizeAudio;
        private bool _canDeleteFromDisk;
        private bool _isReadOnlyDesignation;

        private bool _isAutoAdvance;
        private double _autoAdvanceWaitTime;
        private bool _isAddVariousEnabled;
        private bool _canAddBatesNumbers;
        private string _editCaption = string.Empty;
        private bool _canEditSingle;
        private bool _canEditMultipleIds;
        private bool _canEditMultipleNames;
        private bool _canEditMultipleBatesNumbers;
        private bool _canInsertClips;
        private bool _canAddNotebook;
        private bool _canAddDesignationScript;
        private bool _canAddMediaScript;
        private bool _canAddNotebookOnly;
        private bool _canAddDesignationScriptOnly;
        private bool _canAddTimelineScriptOnly;
        private bool _canAddTimelineScript;
        private bool _canAddMediaScriptOnly;
        private bool _isNotebookRoot;
        private bool _isNotebook;
        private bool _isNonTargetNotebook;
        private bool _isNotebookMedia;
        private bool _isNotebookContainer;
        private bool _isNativeFile;
        private MediaType _selectedMediaType;
        private bool _canStampDocuments;
        private bool _canCreateDocumentFrom;
        private bool _hasDesignationSceneOptions;
        private bool _hasDesignationScriptOptions;
        private bool _hasMediaScriptOptions;
        private bool _hasAVSegmentOptions;
        private bool _hasNotebookOptions;
        private bool _hasNotebookSortOptions;
        private bool _canShowScrollingText;
        private bool _canHideScrollingText;
        private bool _hasDesignationOptions;
        private bool _canPublishAsText;
        private bool _canMarkAsAdmitted;
        private bool _canMarkAsUnadmitted;
        private bool _canMarkL1AsAdmtited;
        private bool _canInsertAnnotations;
        private bool _canAutoAdvance;

        /// <summary>
        /// Names of the auto-advance properties changed since preparation. It is cleared after
        /// preparation, so only the user's edits reach CommitChanges.
        /// </summary>
        protected List<string> ChangedProperties { get; } = new List<string>();
        /// <summary>
        /// Highlighter ids as prepared: the one id when the prepared designations share exactly
        /// one, otherwise empty. CommitChanges compares the checked options against it.
        /// </summary>
        protected List<int> PreparedHighlighterIds { get; } = new List<int>();
        /// <summary>
        /// Designations and scenes gathered at preparation. The scroll-text, merge and commit
        /// actions act on these rather than re-reading the selection.
        /// </summary>
        protected List<Designation> PreparedDesignations { get; } = new List<Designation>();
        protected List<ISceneRecord> PreparedScenes { get; } = new List<ISceneRecord>();
        public Options<Highlighter> Highlighters { get; } = new Options<Highlighter>();
        public Options<Tag> NotebookTags { get; } = new Options<Tag>();

        /// <summary>
        /// Every parameter that PrepareSelection stamps with the selected records. A parameter
        /// property left out of the constructor's list would keep whatever Records it had before.
        /// </summary>
        protected IReadOnlyArray<RecordCommandParameter> CommandParameters { get; }

        /// <summary>
        /// Selection captured by PrepareSelection and cleared by PrepareDefaultOptions before each
        /// show.
        /// </summary>
        public List<IRecord> SelectedRecords { get; } = new List<IRecord>();

        public PublishCommandParameter PublishCommandParameter { get; } = 
            new PublishCommandParameter
            {
                MaxCount = 1
            };

        public RecordCommandParameter RecordCommandParameter { get; } =
            new RecordCommandParameter();
        public RenumberIdsCommandParameter RenumberIdsFromCommandParameter { get; } =
            new RenumberIdsCommandParameter
            {
                StartingId = null
            };
        public EditRecordsCommandParameter EditMultipleIdsCommandParameter { get; } =
            new EditRecordsCommandParameter
            {
                Field = EditRecordCommandField.ID
            };
        public EditRecordsCommandParameter EditMultipleNamesCommandParameter { get; } = 
            new EditRecordsCommandParameter
            {
                Field = EditRecordCommandField.Name
            };
        public EditRecordsCommandParameter EditMultipleBatesNumbersCommandParameter { get; } =
            new EditRecordsCommandParameter
            {
                Field = EditRecordCommandField.BatesNumber
            };
        public AddNewRecordCommandParameter AddNewRecordCommandParameter { get; } = 
            new AddNewRecordCommandParameter();
        public CreateReportCommandParameter CreateDesignationReportCommandParameter { get; } =
            new CreateReportCommandParameter
            {
                Settings = new DesignationReportSettings()
            };
        public CreateDocumentCommandParameter CreateDocumentCommandParameter { get; } =
            new CreateDocumentCommandParameter();
        public CreateReportCommandParameter CreateTranscriptReportCommandParameter { get; } =
            new CreateReportCommandParameter
            {
                Settings = new TranscriptReportSettings()
            };
        public CreateReportCommandParameter CreateObjectionReportCommandParameter { get; } =
            new CreateReportCommandParameter
            {
                Settings = new ObjectionReportSettings()
            };
        public DeleteRecordsCommandParameter DeleteRecordsCommandParameter { get; } =
            new DeleteRecordsCommandParameter
            {
                DeleteFiles = false
            };
        public DeleteRecordsCommandParameter DeleteRecordsAndFilesCommandParameter { get; } =
            new DeleteRecordsCommandParameter
            {
                DeleteFiles = true,
                IsFileDeletionRequired = true
            };
        public ImportCommandParameter ImportDesignationScriptsCommandParameter { get; } =
            new ImportCommandParameter
            {
                Format = ImportFormat.DesignationScripts
            };
        public ImportCommandParameter ImportMediaScriptsCommandParameter { get; } =
            new ImportCommandParameter
            {
                Format = ImportFormat.MediaScripts
            };
        public ImportCommandParameter ImportTimelineScriptsCommandParameter { get; } =
            new ImportCommandParameter
            {
                Format = ImportFormat.TimelineScripts
            };
        public ImportCommandParameter ImportNotebooksCommandParameter { get; } =
            new ImportCommandParameter
            {
                Format = ImportFormat.Notebooks
            };
        public ImportCommandParameter ImportMediaBatesNumbersCommandParameter { get; } =
            new ImportCommandParameter
            {
                Format = ImportFormat.MediaBatesNumbers
            };
        public ImportCommandParameter ImportMediaNamesCommandParameter { get; } =
            new ImportCommandParameter
            {
                Format = ImportFormat.MediaNames
            };
        public ExportCommandParameter ExportDesignationScriptsCommandParameter { get; } =
            new ExportCommandParameter
            {
                Format = ExportFormat.DesignationScripts
            };
        public ExportCommandParameter ExportTimelineScriptsCommandParameter { get; } =
            new ExportCommandParameter
            {
                Format = ExportFormat.TimelineScripts
            };
        public ExportCommandParameter ExportMediaScriptsCommandParameter { get; } =
            new ExportCommandParameter
            {
                Format = ExportFormat.MediaScripts
            };
        public ExportCommandParameter ExportNotebooksCommandParameter { get; } =
            new ExportCommandParameter
            {
                Format = ExportFormat.Notebooks
            };
        public ExportCommandParameter ExportExhibitListCommandParameter { get; } =
            new ExportCommandParameter
            {
                Format = ExportFormat.ExhibitList
            };
        public ExportCommandParameter ExportTranscriptAsTextCommandParameter { get; } =
            new ExportCommandParameter
            {
                Format = ExportFormat.TranscriptsAsText
            };
        public ExportCommandParameter ExportTranscriptAsSanctionCommandParameter { get; } =
            new ExportCommandParameter
            {
                Format = ExportFormat.TranscriptsAsSanction
            };
        public RecordCommandParameter VideoExportCommandParameter { get; } =
            new RecordCommandParameter();
        public RecordCommandParameter ImageExportCommandParameter { get; } =
            new RecordCommandParameter();
        public RecordCommandParameter MediaExportCommandParameter { get; } =
            new RecordCommandParameter();
        public ShowDesignationWizardCommandParameter ShowDesignationWizardCommandParameter { get; } =
            new ShowDesignationWizardCommandParameter
            {
                InputMode = DesignationWizardInput.RecordParameter
            };
        public RotatePagesCommandParameter RotateCounterClockwiseCommandParameter { get; } =
            new RotatePagesCommandParameter
            {
                DegreesClockwise = -90F
            };
        public RotatePagesCommandParameter RotateClockwiseCommandParameter { get; } =
            new RotatePagesCommandParameter
            {
                DegreesClockwise = 90F
            };
        public RotatePagesCommandParameter RotateCommandParameter { get; } =
            new RotatePagesCommandParameter();
        public RotatePagesCommandParameter RotateResetCommandParameter { get; } =
            new RotatePagesCommandParameter
            {
                DegreesClockwise = 0
            };

        #endregion

        #region Initialization

        /// <summary>
        /// Stores the dependencies, gathers the command parameters into CommandParameters, and
        /// wires the notebook tag options to app settings. Highlighter options are wired later, in
        /// OnInitialize.
        /// </summary>
        public MediaTreeContextualMenuViewModel(
            IViewModel target,
            Func<ICaseContext, IAddMediaRecordViewModel> addMediaModelFactory,
            IDataContext dataContext,
            ITranscriptToolkit transcriptToolkit,
            IViewModelContext viewModelContext)
            :
            base(target, viewModelContext)
        {
            _addMediaModelFactory = addMediaModelFactory;
            TranscriptToolkit = transcriptToolkit;
            DataContext = dataContext;
            CommandParameters = new[]
            {
                AddNewRecordCommandParameter,
                CreateDesignationReportCommandParameter,
                CreateDocumentCommandParameter,
                CreateTranscriptReportCommandParameter,
                CreateObjectionReportCommandParameter,
                EditMultipleIdsCommandParameter,
                EditMultipleNamesCommandParameter,
                EditMultipleBatesNumbersCommandParameter,
                ImportDesignationScriptsCommandParameter,
                ImportMediaScriptsCommandParameter,
                ImportTimelineScriptsCommandParameter,
                ImportNotebooksCommandParameter,
                ImportMediaBatesNumbersCommandParameter,
                ImportMediaNamesCommandParameter,
                ExportDesignationScriptsCommandParameter,
                ExportTimelineScriptsCommandParameter,
                ExportMediaScriptsCommandParameter,
                ExportNotebooksCommandParameter,
                ExportExhibitListCommandParameter,
                ExportTranscriptAsTextCommandParameter,
                ExportTranscriptAsSanctionCommandParameter,
                ImageExportCommandParameter,
                VideoExportCommandParameter,
                MediaExportCommandParameter,
                DeleteRecordsCommandParameter,
                DeleteRecordsAndFilesCommandParameter,
                RecordCommandParameter,
                RenumberIdsFromCommandParameter,
                RotateCounterClockwiseCommandParameter,
                RotateClockwiseCommandParameter,
                RotateCommandParameter,
                RotateResetCommandParameter,
                PublishCommandParameter,
                ShowDesignationWizardCommandParameter
            }.ToReadOnly();

            // The default option is placed last. Subscribing to the settings collection makes
            // RebuildNotebookTagOptions run whenever the configured tags change.
            NotebookTags.DefaultValuePosition = OptionPosition.Last;
            AppSettings.MediaBar.NotebookTags.ItemsChanged += NotebookTags_ItemsChanged;
            SetViewSynchronizationEnabled(NotebookTags, isEnabled: true);
            SetViewSynchronizationEnabled(Highlighters, isEnabled: true);
        }

        #endregion

        #region Implementation

        /// <summary>
        /// Returns false when no case is open. Order matters: defaults are reset first, because
        /// PrepareDefaultOptions clears the SelectedRecords that PrepareSelection then fills.
        /// </summary>
        protected override bool PrepareForShowOverride()
        {
            if (!ViewModelContext.Case.TryHold(out var caseContext))
            {
                return false;
            }
            using (caseContext)
            {
                PrepareDefaultOptions();

                var selected = PrepareSelection();

                // With an empty selection only the Only flags for the tree's root type are
                // offered; a tree rooted at notebooks offers just adding a notebook. Timelines
                // also need the feature flag.
                if (selected.Count == 0)
                {
                    var isNotebookRoot = Target.ViewModelContext.RootItemType == typeof(Notebook);
                    var isDesignationRoot = Target.ViewModelContext.RootItemType == typeof(DesignationScript);
                    var isMediaRoot = Target.ViewModelContext.RootItemType == typeof(MediaScript);
                    var isTimelineRoot = Target.ViewModelContext.RootItemType == typeof(TimelineScript);
                    CanAddNotebookOnly = isNotebookRoot;
                    CanAddDesignationScriptOnly = isDesignationRoot;
                    CanAddMediaScriptOnly = isMediaRoot;
                    CanAddTimelineScriptOnly = isTimelineRoot && Globals.HasFeature_Timelines;
                }
                else if (selected.AreAllOfType<IMediaRecord>())
                {
                    var records = selected.ToReadOnly<IMediaRecord>();
                    PrepareMediaOptions(records, isInNotebook: false);
                }
                else if (selected.AreAllOfType<Notebook>())
                {
                    // Reached only when every record is a notebook. A mix of media and notebooks
                    // skips both branches and keeps only the defaults and the selection-based
                    // flags.
                    var notebooksSelected = selected.ToReadOnly<Notebook>();
                    PrepareNotebookOptions(notebooksSelected);
                }

                // Replaces the submenu with a single placeholder, so the next LoadNotebooks call
                // loads fresh notebooks for this show.
                var presentationContext = ViewModelContext.NavigationService.Presentation;
                Notebooks = new NotebookMenuItemViewModel(
                        null,
                        null,
                        presentationContext)
                    .AsReadOnlyArrayOf();
                // Preparation set properties that log changes; clearing the log makes
                // CommitChanges treat them as unchanged. Work started by
                // PrepareSelectedScriptScenes removes its own entries later.
                ChangedProperties.Clear();
                return true;
            }
        }

        protected IReadOnlyArray<IRecord> PrepareSelection()
        {
            var selected = Target
                .TreeItems
                .SelectedDescendants
                .Select(d => d.Item)
                .WhereNotNull()
                .ToReadOnly();

            // Deleting counts as from a notebook when any selected tree item has a Notebook
            // ancestor. Both delete parameters get the same flag.
            var isDeletingFromNotebook = Target
                .TreeItems
                .SelectedDescendants
                .Any(s => s.FindAncestors<ITreeRecordViewModel>(a => a.Item is Notebook).Count > 0);
            DeleteRecordsAndFilesCommandParameter.IsDeletingFromNotebook =
                isDeletingFromNotebook;
            DeleteRecordsCommandParameter.IsDeletingFromNotebook =
                isDeletingFromNotebook;

            // Every command parameter receives the same selected array.
            foreach (var parameter in CommandParameters)
            {
                parameter.Records = selected;
            }

            SelectedRecords.AddRange(selected);
            // IsSingleSelected is computed from SelectedRecords, so it is raised by hand after the
            // list changes.
            OnPropertyChanged(nameof(IsSingleSelected));
            IsAddVariousEnabled = IsSingleSelected;

            if (selected.Count == 1)
            {
                // Case order matters, because the first matching pattern wins: the specific types
                // come before ICaseRecord. Media scenes, designation scenes and links match first
                // and leave single editing off.
                switch (selected[0])
                {
                    case MediaScene _:
                    case DesignationScene _:
                    case Link _:
                        break;
                    case TimelineScene _:
                        EditCaption = "Edit Timeline Info...";
                        CanEditSingle = true;
                        break;
                    case Deposition _:
                        EditCaption = "Edit ID...";
                        CanEditSingle = true;
                        break;
                    case IL1Media _:
                        EditCaption = "Edit Name and ID...";
                        CanEditSingle = true;
                        break;
                    case IL2Media _:
                        EditCaption = "Edit Name and Bates Number...";
                        CanEditSingle = true;
                        break;
                    case ICaseRecord _:
                        EditCaption = "Rename...";
                        CanEditSingle = true;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // With no record or several records selected, each multi-edit item follows the
                // EditRecords command's own CanExecute for the matching field.
                CanEditMultipleIds =
                    Commands.EditRecords.CanExecute(
                        EditMultipleIdsCommandParameter);
                CanEditMultipleNames =
                    Commands.EditRecords.CanExecute(
                        EditMultipleNamesCommandParameter);
                CanEditMultipleBatesNumbers =
                    Commands.EditRecords.CanExecute(
                        EditMultipleBatesNumbersCommandParameter);
            }
            ChangedProperties.Clear();
            return selected;
        }

        /// <summary>
        /// Resets every menu flag and the prepared lists before each show, and copies the current
        /// report settings from app settings into the report parameters. Later preparation steps
        /// therefore only need to switch items on.
        /// </summary>
        protected void PrepareDefaultOptions()
        {
            AppSettings.Reporting.DesignationReportSettings
                .CopyTo((DesignationReportSettings)CreateDesignationReportCommandParameter.Settings);
            AppSettings.Reporting.TranscriptReportSettings
                .CopyTo((TranscriptReportSettings)CreateTranscriptReportCommandParameter.Settings);
            AppSettings.Reporting.ObjectionReportSettings
                .CopyTo((ObjectionReportSettings)CreateObjectionReportCommandParameter.Settings);

            CanPublishAsText = false;
            CanAddPages = false;
            CanAddSegments = false;
            CanAddClips = false;
            CanAddNotebook = false;
            CanAddDesignationScript = false;
            CanAddMediaScript = false;
            CanAddTimelineScript = false;
            CanAddVarious = false;
            CanInsertVarious = false;
            CanInsertAnnotations = false;
            CanInsertClips = false;
            CanInsertDesignations = false;
            CanAddToNotebook = false;
            CanAddBatesNumbers = false;
            CanOptimizePdf = false;
            CanOptimizeVideo = false;
            CanOptimizeAudio = false;
            CanAddNotebookOnly = false;
            CanAddDesignationScriptOnly = false;
            CanAddMediaScriptOnly = false;
            CanAddTimelineScriptOnly = false;
            HasDesignationOptions = false;
            CanSetTargetNotebook = false;
            CanEditSingle = false;
            CanEditMultipleIds = false;
            CanEditMultipleNames = false;
            CanEditMultipleBatesNumbers = false;
            CanDeleteFromDisk = false;
            CanRenumberIds = false;
            CanCleanupDocuments = false;
            CanStampDocuments = false;
            CanCreateDocumentFrom = false;
            CanMarkAsAdmitted = false;
            CanUnmarkAsAdmitted = false;
            CanMarkL1AsAdmitted = false;
            CanHideScrollingText = false;
            CanShowScrollingText = false;
            HasMediaScriptOptions = false;
            HasDesignationScriptOptions = false;
            HasDesignationSceneOptions = false;
            HasAVSegmentOptions = false;
            HasNotebookOptions = false;
            HasNotebookSortOptions = false;
            IsAddVariousEnabled = false;
            IsNotebook = false;
            IsNonTargetNotebook = false;
            IsNotebookRoot = false;
            IsNotebookMedia = false;
            IsNotebookContainer = false;
            IsNativeFile = false;
            SelectedMediaType = MediaType.Unknown; 
            IsReadOnlyDesignation = false;

            SelectedRecords.Clear();
            IsAutoAdvance = false;
            AutoAdvanceWaitTime = 0;
            PreparedHighlighterIds.Clear();
            PreparedDesignations.Clear();
            PreparedScenes.Clear();
            CanAutoAdvance = false;
            // Unchecks every highlighter; PrepareDesignationOptions checks the shared one again.
            foreach (var highlighter in Highlighters)
            {
                highlighter.IsSelected = false;
            }
        }

        protected void PrepareNotebookOptions(
            IReadOnlyArray<Notebook> records)
        {
            var allMedia = records.All(r => r.IsMedia);
            var anyMedia = records.Any(r => r.IsMedia);
            var anyTranscripts = records.Any(r => r.IsNative);
            // Root means there are no media entries and no selected notebook has a parent.
            var isRoot = !anyMedia &&
                         records
                             .All(r => !r.HasParent);
            // A container that is the target notebook does not count toward IsNonTargetNotebook.
            var anyContainers = records.Any(r => r.IsContainer && !r.IsTargetNotebook);

            var scriptParentSingleSelected =
                records.Count == 1 &&
                records[0].Attachment is IScriptRecord;
            var avSegmentParentSingleSelected =
                records.Count == 1 &&
                records[0].Attachment is AudiovisualSegment;
            var notebookSingleSelected =
                records.Count == 1 &&
                records[0].IsContainer;

            // Or-ed with the single-selection value set by PrepareSelection, so this can only turn
            // the flag on.
            IsAddVariousEnabled |=
                scriptParentSingleSelected ||
                avSegmentParentSingleSelected ||
                notebookSingleSelected;

            CanAddVarious = true;
            CanInsertVarious = true;

            CanAddNotebook = !anyMedia;
            IsNotebook = true;
            IsNativeFile = anyTranscripts;
            IsNonTargetNotebook = anyContainers;
            IsNotebookMedia = allMedia;
            IsNotebookContainer = !anyMedia && !anyTranscripts;
            CanAddBatesNumbers = records.Any(r => r.HasChildren);
            CanDeleteFromDisk = anyTranscripts;

            // When every selected entry is media, the menu becomes the media menu for their
            // attachments with isInNotebook true, which keeps file deletion and some add items
            // off. Otherwise the notebook-level add, sort and target items apply.
            if (allMedia)
            {
                var mediaRecords =
                    records
                        .SelectToReadOnlyWhereNotNull(r => r.Attachment);
                PrepareMediaOptions(mediaRecords, isInNotebook: true);
            }
            else
            {
                CanAddDesignationScript = true;
                CanAddMediaScript = true;
                CanAddTimelineScript = Globals.HasFeature_Timelines;
                IsNotebookRoot = isRoot;
                CanSetTargetNotebook = true;
                HasNotebookOptions = true;
                // Sorting is offered when at least one selected notebook has children.
                HasNotebookSortOptions = records.Any(n => n.ChildCount > 0);
            }
        }

        protected void PrepareMediaOptions(
            IReadOnlyArray<IMediaRecord> records,
            bool isInNotebook)
        {
            // Admission items consider only records that can be admitted: mark appears when any is
            // not admitted, unmark when any is.
            var admittedRecords = records.ToReadOnlyWhereOfType<IAdmittableRecord>();
            if (admittedRecords.Count > 0)
            {
                CanMarkAsAdmitted = admittedRecords.Any(m => { return !m.IsAdmitted; });
                CanUnmarkAsAdmitted = admittedRecords.Any(m => { return m.IsAdmitted; });
            }

            // Looks at records that are not IL1Media and offers marking when the FindL1Media
            // result of any of them is admittable.
            CanMarkL1AsAdmitted =
                records
                    .Where(r => !(r is IL1Media))
                    .Any(p => p.FindL1Media() is IAdmittableRecord);

            CanCreateDocumentFrom =
                records.ContainsAnyOfType<Document, Page, Treatment>();

            // Mixed media types stop here, leaving only the admission and create-document items.
            if (!MediaRecord.TryGetSingleMediaType(records, out var type))
            {
                return;
            }
            SelectedMediaType = type;
            switch (type)
            {
                case MediaType.Document:
                    CanAddToNotebook = true;
                    CanRenumberIds = true;
                    CanCleanupDocuments = true;
                    CanDeleteFromDisk = !isInNotebook;

                    CanAddBatesNumbers = true;
                    CanStampDocuments = true;
                    
                    // Pages can be added to a single document whose file is not shared. PDF
                    // optimizing appears when the L1 document of any selected record has a shared
                    // file.
                    if (records.Count == 1 && !((Document)records[0]).IsFileShared)
                    {
                        CanAddPages = true;
                    }
                    if (records.Any(r =>
                    {
                        var d = r.FindL1Media() as Document;
                        return d != null && d.IsFileShared;
                    }))
                    {
                        CanOptimizePdf = true;
                    }
                    break;
                case MediaType.Page:
                    CanAddToNotebook = true;
                    CanRenumberIds = true;
                    CanCleanupDocuments = true;
                    CanDeleteFromDisk = !isInNotebook;
                    CanAddBatesNumbers = true;
                    break;
                case MediaType.Treatment:
                    CanInsertAnnotations = true;
                    CanAddToNotebook = true;
                    break;
                case MediaType.Audiovisual:
                {
                    // Video optimizing is offered when every selected audiovisual has a video file
                    // path, and audio optimizing otherwise, so one audio file among videos
                    // switches the choice to audio.
                    var videoSelected = records
                        .OfType<Audiovisual>()
                        .All(s => ViewModelContext.FileManager
                            .IsVideoPath(s.GetAbsoluteFilePath()));

                    CanAddToNotebook = true;
                    CanRenumberIds = true;
                    CanDeleteFromDisk = !isInNotebook;
                    CanAddSegments = true;
                    CanOptimizeVideo = videoSelected;
                    CanOptimizeAudio = !videoSelected;
                    CanAddBatesNumbers = true;
                    break;
                }
                case MediaType.AudiovisualSegment:
                {
                    // Audio optimizing applies only when every segment path is an audio path.
                    // Segment options appear when any segment has clips, and clips can be added
                    // only outside notebooks.
                    var hasClips = records.OfType<AudiovisualSegment>()
                        .Any(s => s.ChildCount > 0);
                    var spontaneousSelected = records.OfType<AudiovisualSegment>()
                        .All(s => ViewModelContext.FileManager
                            .IsAudioPath(s.GetAbsoluteFilePath()));
                    CanAddToNotebook = true;
                    CanRenumberIds = true;
                    CanDeleteFromDisk = !isInNotebook;
                    CanAddClips = !isInNotebook;
                    CanOptimizeVideo = !spontaneousSelected;
                    CanOptimizeAudio = spontaneousSelected;
                    HasAVSegmentOptions = hasClips;
                    CanAddBatesNumbers = true;
                    break;
                }
                case MediaType.Clip:
                {
                    CanAddToNotebook = true;
                    CanOptimizeVideo = false;
                    CanOptimizeAudio = false;
                    break;
                }
                case MediaType.MediaScript:
                case MediaType.DesignationScript:
                case MediaType.TimelineScript:
                {
                    // Scenes come from children already loaded. A script other than a designation
                    // script can publish as text only when every scene has a designation: a media
                    // script with four scenes, three of them with designations, cannot.
                    var scenes = records
                        .Cast<IScriptRecord>()
                        .SelectMany(d => d.Children.ToReadOnly<ISceneRecord>())
                        .ToReadOnly();
                    var designations = scenes
                        .Select(s => s.Attachment as Designation)
                        .WhereNotNull()
                        .ToReadOnly();
                    var isDesignationScript = type == MediaType.DesignationScript;
                    var hasAllDesignations = isDesignationScript || scenes.Count == designations.Count;

                    CanRenumberIds = true;
                    HasMediaScriptOptions = !isDesignationScript;
                    HasDesignationSceneOptions = isDesignationScript;
                    HasDesignationScriptOptions = isDesignationScript;
                    HasDesignationOptions = isDesignationScript;
                    CanAddVarious = true;
                    CanAddDesignationScript = !isInNotebook && type == MediaType.DesignationScript;
                    CanAddMediaScript = !isInNotebook && type == MediaType.MediaScript;
                    CanAddTimelineScript = !isInNotebook && type == MediaType.TimelineScript;
                    CanAddToNotebook = true;
                    CanPublishAsText = records.Count == 1 && hasAllDesignations;
                    CanAutoAdvance = true;

                    // These add to the prepared scenes and designations, which CommitChanges and
                    // the scroll-text commands act on. A list selected while collapsed has its
                    // scenes loaded first, and the menu shows their values once they load.
                    _selectedScriptScenesPrepared = PrepareSelectedScriptScenes();
                    _selectedScriptScenesPrepared.HandleFaulted(LogAspect.Tasks_BackgroundOperation);
                    break;
                }
                case MediaType.DesignationScene:
                case MediaType.MediaScene:
                case MediaType.TimelineScene:
                {
                    // Scene selections feed PrepareSceneOptions and PrepareDesignationOptions
                    // directly, since the scenes themselves are what is selected.
                    var isDesignationScene = type == MediaType.DesignationScene;
                    var scenes = records.Cast<ISceneRecord>();
                    if (!isInNotebook)
                    {
                        CanAutoAdvance = true;
                    }
                    var designations = scenes
                        .Select(s => s.Attachment as Designation)
                        .WhereNotNull();
                    // Read-only when any selected designation scene's designation is marked
                    // read-only.
                    IsReadOnlyDesignation =
                        isDesignationScene &&
                        designations.Any(d => d.GetAttributes().IsReadOnly);

                    CanRenumberIds = true;
                    HasMediaScriptOptions = !isDesignationScene;
                    HasDesignationSceneOptions = isDesignationScene;
                    // Outside notebooks, designation scenes get only the designation insert, and
                    // other scenes get both the general and the clip insert. Inside a notebook
                    // every scene type gets only the general insert.
                    CanInsertDesignations = isDesignationScene && !isInNotebook;
                    CanInsertVarious = !isDesignationScene || isInNotebook;
                    CanInsertClips = !isDesignationScene && !isInNotebook;
                    CanAddToNotebook = true;

                    PrepareSceneOptions(scenes);
                    PrepareDesignationOptions(designations);
                    break;
                }
                case MediaType.Deposition:
                {
                    // Optimizing needs a synced transcript on at least one deposition. Video is
                    // chosen when every deposition path is a video path.
                    var isVideos = records
                        .OfType<Deposition>()
                        .All(d => ViewModelContext.FileManager
                            .IsVideoPath(d.GetAbsoluteFilePath()));
                    var isTranscriptSynced = 
                        records
                            .OfType<Deposition>()
                            .Any(r => r.IsTranscriptSynced());

                    CanOptimizeVideo = isVideos && isTranscriptSynced;
                    CanOptimizeAudio = !isVideos && isTranscriptSynced;
                    break;
                }
                case MediaType.Designation:
                case MediaType.DepositionSegment:
                {
                    // Here a single video segment among the records is enough to pick video,
                    // unlike the Deposition case, which needs all of them.
                    var isVideos = records
                        .Select(r => r.FindL2Media())
                        .OfType<DepositionSegment>()
                        .Any(s => ViewModelContext.FileManager.IsVideoPath(s.GetAbsoluteFilePath()));
                    var isTranscriptSynced =
                        records
                            .Select(r => r.FindL1Media())
                            .OfType<Deposition>()
                            .Any(r => r.IsTranscriptSynced());
                    
                    CanOptimizeVideo = isVideos && isTranscriptSynced;
                    CanOptimizeAudio = !isVideos && isTranscriptSynced;
                    break;
                }
                case MediaType.Unknown:
                case MediaType.Link:
                default:
                    break;
            }
        }

        /// <summary>
        /// Merges scene values into the menu. The wait time only grows and auto-advance only
        /// switches on, so a second call for more scenes keeps earlier values. Waits of 2, 5 and 3
        /// give 5 when the current value is lower, and one auto-advancing scene sets the check.
        /// Null or empty input changes nothing.
        /// </summary>
        protected void PrepareSceneOptions(IEnumerable<ISceneRecord> scenes)
        {
            if (scenes == null || scenes.Count() == 0)
            {
                return;
            }
            var waitSeconds = scenes.OrderBy(s => s.WaitSeconds)
                                    .Last()
                                    .WaitSeconds;
            var autoAdvance = scenes.Any(s => s.Attributes?.IsAutoAdvance == true);
            if (waitSeconds > AutoAdvanceWaitTime)
            {
                AutoAdvanceWaitTime = waitSeconds;
            }
            if (autoAdvance)
            {
                IsAutoAdvance = autoAdvance;
            }

            // Kept for CommitChanges and the merge action.
            PreparedScenes.AddRange(scenes);
        }

        /// <summary>
        /// A highlighter is checked only when all designations that have one share exactly one id.
        /// The flags at the end are or-ed, so the later background pass can only add items.
        /// </summary>
        protected void PrepareDesignationOptions(IEnumerable<Designation> designations)
        {
            designations = designations.WhereNotNull();
            var designationHighlighterId =
                designations.Select(s => s?.Limit?.HighlighterId)
                    .WhereHasValue()
                    .Distinct()
                    .ToReadOnly();
            var highlighters = Highlighters.ReadOnly;
            // No ids, or several distinct ids, give -1, which matches no option and leaves
            // PreparedHighlighterIds empty. Ids 4, 4 and null give just 4 and check highlighter 4;
            // ids 4 and 7 check none.
            var selectId = designationHighlighterId.Count == 1
                ? designationHighlighterId[0]
                : -1;
            foreach (var highlighter in highlighters)
            {
                highlighter.IsSelected = highlighter.Value.Id == selectId;
            }
            PreparedHighlighterIds.Clear();
            if (selectId >= 0)
            {
                PreparedHighlighterIds.Add(selectId);
            }
            PreparedDesignations.AddRange(designations);
            CanHideScrollingText |= designations.Any(d => d.Attributes?.ScrollText == true);
            CanShowScrollingText |= designations.Any(d => d.Attributes?.ScrollText != true);
            HasDesignationOptions |= designations.Any();
            // Exactly one designation in this call enables publishing as text.
            CanPublishAsText |= designations.Count() == 1;
        }

        /// <summary>
        /// Writes the menu's edits when it goes away: a newly checked highlighter is applied to
        /// PreparedDesignations, and changed auto-advance values to PreparedScenes. The checks run
        /// first, so no repository is opened when nothing changed.
        /// </summary>
        protected async Task CommitChanges()
        {
            if (!ViewModelContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                var properties = ChangedProperties.ToArray();

                // Highlighters
                var selectedHighlighters = Highlighters
                    .ReadOnly
                    .Where(h => h.IsSelected)
                    .Select(h => h.Value.Id)
                    .OrderBy(h => h)
                    .ToReadOnly();
                var preparedHighlighters = PreparedHighlighterIds
                    .OrderBy(h => h)
                    .ToReadOnly();

                var hasSelectedHighlighterChanged = false;
                var hasSelectionChanged = false;

                // Designation Highlighters
                if (!selectedHighlighters.SequenceEqual(preparedHighlighters))
                {
                    // Only a single newly checked id counts as a change. Prepared 3 and checked 3
                    // and 5 give missing 5; unchecking 3 alone leaves missing empty, and nothing
                    // is written for it.
                    var missing =
                        selectedHighlighters
                            .Except(preparedHighlighters)
                            .ToReadOnly();
                    if (missing.Count == 1)
                    {
                        hasSelectedHighlighterChanged = true;
                    }
                }

                // Designation and MediaScene properties
                if (properties.Contains(nameof(IsAutoAdvance)) ||
                    properties.Contains(nameof(AutoAdvanceWaitTime)))
                {
                    // Waits for the background preparation so scenes of collapsed lists are
                    // included in the comparison.
                    await _selectedScriptScenesPrepared;
                    foreach (var scene in PreparedScenes)
                    {
                        // A scene differs when its auto-advance flag, null when it has no
                        // attributes, differs from the menu value, or its wait differs from the
                        // menu's wait. A null flag differs even from false.
                        var isAutoAdvance = scene.Attributes?.IsAutoAdvance;
                        var changed =
                            isAutoAdvance != IsAutoAdvance ||
                            scene.WaitSeconds != AutoAdvanceWaitTime;
                        hasSelectionChanged |= changed;
                    }
                }

                if (!hasSelectedHighlighterChanged && !hasSelectionChanged)
                {
                    return;
                }

                // we include scene records in case changes to WaitTime or Highlighter
                using (var repo = await caseContext.Repository.OpenReadWrite())
                {
                    if (!selectedHighlighters.SequenceEqual(preparedHighlighters))
                    {
                        var missing =
                            selectedHighlighters
                                .Except(preparedHighlighters)
                                .ToReadOnly();
                        if (missing.Count == 1)
                        {
                            var designations = PreparedDesignations.AsReadOnlyArray();
                            // The one new highlighter goes to all prepared designations.
                            await TranscriptToolkit.SetHighlighter(designations, missing[0], repo);
                        }
                    }
                    if (properties.Contains(nameof(IsAutoAdvance)) ||
                        properties.Contains(nameof(AutoAdvanceWaitTime)))
                    {
                        var updated = new List<ISceneRecord>();
                        foreach (var scene in PreparedScenes)
                        {
                            var isAutoAdvance = scene.Attributes?.IsAutoAdvance;
                            var selectedIsAutoAdvance = IsAutoAdvance;
                            var changed =
                                isAutoAdvance != selectedIsAutoAdvance ||
                                scene.WaitSeconds != AutoAdvanceWaitTime;
                            if (changed)
                            {
                                // Every changed scene gets both menu values, not only the one that
                                // differed.
                                scene.GetAttributes().IsAutoAdvance = selectedIsAutoAdvance;
                                scene.WaitSeconds = AutoAdvanceWaitTime;
                                updated.Add(scene);
                            }
                        }
                    
                        if (updated.Count > 0)
                        {
                            await repo.Update(updated.AsReadOnlyArray());
                            ViewModelContext.AppMessenger.Notify("Updated auto-advance settings.");
                        }
                    }
                    // One commit covers both the highlighter and the auto-advance writes.
                    await repo.CommitChanges();
                }
            }
        }

        /// <summary>
        /// Subscribes to highlighter changes from the toolkit and builds both option lists once,
        /// after base initialization.
        /// </summary>
        protected override async Task OnInitialize()
        {
            await base.OnInitialize();

            TranscriptToolkit.HighlightersChanged += Highlighters_ItemsChanged;
            RebuildHighlighterOptions();
            RebuildNotebookTagOptions();
        }

        /// <summary>
        /// Closing the menu is what stores its edits. CommitChanges runs unawaited, and its
        /// exceptions are only logged.
        /// </summary>
        protected override void OnViewDisappeared()
        {
            base.OnViewDisappeared();

            CommitChanges()
                .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        #endregion

        #region Notebook Tag

        /// <summary>
        /// Builds one option per configured tag, then a null entry, then a None option for
        /// Tag.Empty. Each option reads its check state from IsNotebookTagSet and writes through
        /// SetNotebookTag. With no tags configured, the previous options stay.
        /// </summary>
        protected void RebuildNotebookTagOptions()
        {
            var tags = AppSettings.MediaBar.NotebookTags;
            if (tags.Count == 0)
            {
                return;
            }
            var items = tags.Select(h => 
                Option.Create(
                    h.Name,
                    h,
                    isSelectedSetter: SetNotebookTag,
                    isSelectedGetter: IsNotebookTagSet))
                .ToList();
            items.Add(null);
            items.Add(Option.Create(
                "None",
                Tag.Empty,
                isSelectedSetter: SetNotebookTag,
                isSelectedGetter: IsNotebookTagSet));

            NotebookTags.SetItems(items.AsReadOnlyArray());
            // An open menu is prepared again so the new options reflect the current selection.
            if (IsShown)
            {
                PrepareForShow();
            }
        }

        /// <summary>
        /// Applies tag to the selected container notebooks: Tag.Empty clears all their tags, and
        /// any other tag replaces the tag list with just that tag. Only notebooks that actually
        /// change are saved.
        /// </summary>
        protected void SetNotebookTag(Tag tag)
        {
            if (!ViewModelContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            var changed = new List<Notebook>();
            try
            {
                var containers = SelectedRecords.OfType<Notebook>()
                    .Where(n => n.IsContainer);
                foreach (var item in containers)
                {
                    if (tag.IsEmpty)
                    {
                        var wasEmpty = item.Attributes?.Tags.IsEmpty == true;
                        if (!wasEmpty)
                        {
                            item.GetAttributes().Tags.Clear();
                            changed.Add(item);
                        }
                    }
                    else
                    {
                        // Compared with the first tag only, so a notebook whose first tag already
                        // matches is left as is even if it has others.
                        var isMatch = item.Attributes?.Tags.First == tag;
                        if (!isMatch)
                        {
                            item.GetAttributes().Tags.SetItems(tag);
                            changed.Add(item);
                        }
                    }
                }
            }
            finally
            {
                // The hold is disposed here when nothing changed. Otherwise it passes to the
                // background save, which disposes it after writing and then notifies.
                if (changed.Count <= 0)
                {
                    caseContext.Dispose();
                }
                else
                {
                    Task.Run(async () =>
                    {
                        await caseContext.Repository.Write(w => w.Save(changed));
                        caseContext.Dispose();

                        OblaRoContext.AppMessenger.Notify(
                            $"Updated {"notebook".ToQuantity(changed.Count)}.");
                    });
                }
            }
        }

        /// <summary>
        /// Checked only when every selected notebook is a container whose first tag is this tag;
        /// for Tag.Empty, when each has no tags or an empty first tag. Any non-container notebook
        /// makes it false, and with no notebooks selected All returns true.
        /// </summary>
        protected bool IsNotebookTagSet(Tag tag)
        {
            if (tag.IsEmpty)
            {
                return SelectedRecords
                    .OfType<Notebook>()
                    .All(n => n.IsContainer &&
                              (n.Attributes?.Tags.Count == 0 ||
                               n.Attributes?.Tags.First?.IsEmpty == true));
            }
            
            return SelectedRecords
                .OfType<Notebook>()
                .All(n => n.IsContainer &&
                          n.Attributes?.Tags.First == tag);
        }
        #endregion

        #region Highlighters

        /// <summary>
        /// Rebuilds the highlighter options from the toolkit, all unchecked. PrepareForShow runs
        /// again when the menu is open, so the selection's shared highlighter is checked again.
        /// With no highlighters the old options stay.
        /// </summary>
        protected void RebuildHighlighterOptions()
        {
            if (!ViewModelContext.Case.TryHold(out var caseContext))
            {
                return;
            }
            using (caseContext)
            {
                var highlighters = TranscriptToolkit.Highlighters;
                if (highlighters.Count == 0)
                {
                    return;
                }
                Highlighters.SetItems(
                    highlighters.SelectToReadOnly(h =>
                        Option.Create(h.DisplayName, h, isSelected: false)));
                if (IsShown)
                {
                    PrepareForShow();
                }
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Resolves the selection to TOfType. When every selected record is a notebook entry
        /// requiring an attachment, the attachments are used; otherwise the records themselves are
        /// filtered by type. Two entries attached to documents give those two documents for
        /// Document. An empty selection passes the All test and yields an empty array.
        /// </summary>
        private async Task<IReadOnlyArray<TOfType>> GetSelectedRecords<TOfType>(bool loadChildren = false)
            where TOfType : class, IRecord
        {
            var attachToNotebook = SelectedRecords.All(
                s => s is Notebook notebook &&
                    notebook.IsAttachmentRequired);

            IReadOnlyArray<TOfType> selected = ReadOnlyArray<TOfType>.Empty;
            if (attachToNotebook)
            {
                selected = SelectedRecords.SelectToReadOnlyWhereNotNull(s =>
                    (s as Notebook)?.Attachment as TOfType);
            }
            else
            {
                selected = SelectedRecords.ToReadOnlyWhereOfType<TOfType>();
            }
            // Children are loaded only when asked, when some parent lacks them, and when a case
            // hold is available. Every parent is then loaded through one read repository.
            if (loadChildren && selected.OfType<IParentRecord>()
                .Any(r => !r.HasLoadedChildren) &&
                ViewModelContext.Case.TryHold(out var caseContext))
            {
                using (caseContext)
                using (var repo = await caseContext.Repository.OpenRead())
                {
                    foreach (var record in selected.OfType<IParentRecord>())
                    {
                        await record.LoadChildren(repo);
                    }
                }
            }
            return selected;
        }

        /// <summary>
        /// Lists selected while collapsed have no scenes loaded when the menu is prepared: their
        /// scenes are loaded here, then prepared with the rest. The wait and the check they set are
        /// not counted as the user's changes.
        /// </summary>
        private async Task PrepareSelectedScriptScenes()
        {
            // Collects every scene of the selected scripts after their children are loaded.
            var scenes = (await GetSelectedRecords<IScriptRecord>(loadChildren: true))
                .SelectMany(s => s.Children.ReadOnly.OfType<ISceneRecord>())
                .ToReadOnly();
            // Counted after the await, so only the entries added by the two calls below are
            // removed. Edits the user made while loading stay in ChangedProperties.
            var logged = ChangedProperties.Count;
            PrepareSceneOptions(scenes);
            PrepareDesignationOptions(scenes.Select(s => s.Attachment as Designation));
            ChangedProperties.RemoveRange(logged, ChangedProperties.Count - logged);
        }

        /// <summary>
        /// A change to the configured tags rebuilds the tag options through TaskHelper.
        /// </summary>
        private void NotebookTags_ItemsChanged(object sender, CollectionChangeEventArgs<Tag> e)
        {
            TaskHelper.InvokeAndReturnAsTask(RebuildNotebookTagOptions);
        }

        /// <summary>
        /// Highlighters have changed.
        /// </summary>
        private Task Highlighters_ItemsChanged(
            object sender,
            EventArgs e)
        {
            return TaskHelper.InvokeAndReturnAsTask(RebuildHighlighterOptions);
        }

        #endregion

        #region Properties

        public bool IsReadOnlyDesignation
        {
            get { return _isReadOnlyDesignation; }
            set { Notifier.SetProperty(ref _isReadOnlyDesignation, value, nameof(IsReadOnlyDesignation)); }
        }
        public bool CanPublishAsText
        {
            get { return _canPublishAsText; }
            set { Notifier.SetProperty(ref _canPublishAsText, value, nameof(CanPublishAsText)); }
        }
        public bool HasDesignationOptions
        {
            get { return _hasDesignationOptions; }
            set { Notifier.SetProperty(ref _hasDesignationOptions, value, nameof(HasDesignationOptions)); }
        }
        public bool CanSetTargetNotebook
        {
            get { return _canSetTargetNotebook; }
            set { Notifier.SetProperty(ref _canSetTargetNotebook, value, nameof(CanSetTargetNotebook)); }
        }
        public string EditCaption
        {
            get { return _editCaption; }
            set { Notifier.SetProperty(ref _editCaption, value, nameof(EditCaption)); }
        }
        public bool CanEditSingle
        {
            get { return _canEditSingle; }
            set { Notifier.SetProperty(ref _canEditSingle, value, nameof(CanEditSingle)); }
        }
        public bool CanEditMultipleIds
        {
            get { return _canEditMultipleIds; }
            set { Notifier.SetProperty(ref _canEditMultipleIds, value, nameof(CanEditMultipleIds)); }
        }
        public bool CanEditMultipleNames
        {
            get { return _canEditMultipleNames; }
            set { Notifier.SetProperty(ref _canEditMultipleNames, value, nameof(CanEditMultipleNames)); }
        }
        public bool CanEditMultipleBatesNumbers
        {
            get { return _canEditMultipleBatesNumbers; }
            set { Notifier.SetProperty(ref _canEditMultipleBatesNumbers, value, nameof(CanEditMultipleBatesNumbers)); }
        }
        public bool CanAddBatesNumbers
        {
            get { return _canAddBatesNumbers; }
            set { Notifier.SetProperty(ref _canAddBatesNumbers, value, nameof(CanAddBatesNumbers)); }
        }
        public bool CanRenumberIds
        {
            get { return _canRenumberIds; }
            set { Notifier.SetProperty(ref _canRenumberIds, value, nameof(CanRenumberIds)); }
        }
        public bool CanDeleteFromDisk
        {
            get { return _canDeleteFromDisk; }
            set { Notifier.SetProperty(ref _canDeleteFromDisk, value, nameof(CanDeleteFromDisk)); }
        }
        /// <summary>
        /// SetProperty returns false for an unchanged value, and then no event fires. Otherwise the
        /// computed HasAddInsertOptions is raised before the property itself. The other flag
        /// setters written this way raise their own dependants in the same manner.
        /// </summary>
        public bool CanAddPages
        {
            get { return _canAddPages; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _canAddPages,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                OnPropertyChanged(nameof(HasAddInsertOptions));
                OnPropertyChanged(nameof(CanAddPages));
            }
        }
        public bool CanAddSegments
        {
            get { return _canAddSegments; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _canAddSegments,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                OnPropertyChanged(nameof(HasAddInsertOptions));
                OnPropertyChanged(nameof(CanAddSegments));
            }
        }
        public bool CanAddClips
        {
            get { return _canAddClips; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _canAddClips,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                OnPropertyChanged(nameof(HasAddInsertOptions));
                OnPropertyChanged(nameof(CanAddClips));
            }
        }
        public bool CanAddToNotebook
        {
            get { return _canAddToNotebook; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _canAddToNotebook,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                OnPropertyChanged(nameof(HasAddInsertOptions));
                OnPropertyChanged(nameof(CanAddToNotebook));
            }
        }
        public bool CanInsertClips
        {
            get { return _canInsertClips; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _canInsertClips,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                OnPropertyChanged(nameof(CanInsert));
                OnPropertyChanged(nameof(HasAddInsertOptions));
                OnPropertyChanged(nameof(CanInsertClips));
            }
        }
        public bool CanInsertAnnotations
        {
            get { return _canInsertAnnotations; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _canInsertAnnotations,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                OnPropertyChanged(nameof(CanInsert));
                OnPropertyChanged(nameof(HasAddInsertOptions));
                OnPropertyChanged(nameof(CanInsertAnnotations));
            }
        }
        public bool CanInsertDesignations
        {
            get { return _canInsertDesignations; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _canInsertDesignations,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                OnPropertyChanged(nameof(CanInsert));
                OnPropertyChanged(nameof(HasAddInsertOptions));
                OnPropertyChanged(nameof(CanInsertDesignations));
            }
        }
        public bool CanInsertVarious
        {
            get { return _canInsertVarious; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _canInsertVarious,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                OnPropertyChanged(nameof(CanInsert));
                OnPropertyChanged(nameof(HasAddInsertOptions));
                OnPropertyChanged(nameof(CanInsertVarious));
            }
        }
        /// <summary>
        /// Computed; raised by each of its four setters.
        /// </summary>
        public bool CanInsert =>
            CanInsertDesignations ||
            CanInsertVarious ||
            CanInsertAnnotations ||
            CanInsertClips;
        public bool CanAddVarious
        {
            get { return _canAddVarious; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _canAddVarious,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                OnPropertyChanged(nameof(HasAddInsertOptions));
                OnPropertyChanged(nameof(CanAddVarious));
            }
        }
        /// <summary>
        /// Computed, so each setter of a term must raise it. The *Only flags raise it too.
        /// </summary>
        public bool HasAddInsertOptions =>
            CanAddClips ||
            CanAddPages ||
            CanAddSegments ||
            CanAddVarious ||
            CanInsertVarious ||
            CanInsertDesignations ||
            CanAddToNotebook ||
            CanAddNotebookOnly ||
            CanAddDesignationScriptOnly ||
            CanAddMediaScriptOnly ||
            CanAddTimelineScriptOnly;

        public bool HasNotebookOptions
        {
            get { return _hasNotebookOptions; }
            set { Notifier.SetProperty(ref _hasNotebookOptions, value, nameof(HasNotebookOptions)); }
        }
        public bool HasNotebookSortOptions
        {
            get { return _hasNotebookSortOptions; }
            set { Notifier.SetProperty(ref _hasNotebookSortOptions, value, nameof(HasNotebookSortOptions)); }
        }
        public bool CanAddNotebook
        {
            get { return _canAddNotebook; }
            set { Notifier.SetProperty(ref _canAddNotebook, value, nameof(CanAddNotebook)); }
        }
        public bool CanAddDesignationScript
        {
            get { return _canAddDesignationScript; }
            set { Notifier.SetProperty(ref _canAddDesignationScript, value, nameof(CanAddDesignationScript)); }
        }
        public bool CanAddMediaScript
        {
            get { return _canAddMediaScript; }
            set { Notifier.SetProperty(ref _canAddMediaScript, value, nameof(CanAddMediaScript)); }
        }
        public bool CanAddTimelineScript
        {
            get { return _canAddTimelineScript; }
            set { Notifier.SetProperty(ref _canAddTimelineScript, value, nameof(CanAddTimelineScript)); }
        }
        public bool CanAddNotebookOnly
        {
            get { return _canAddNotebookOnly; }
            // The Only setters raise HasAddInsertOptions on every set, even when the value did not
            // change.
            set { Notifier.SetProperty(ref _canAddNotebookOnly, value, nameof(CanAddNotebookOnly)); OnPropertyChanged(nameof(HasAddInsertOptions)); }
        }
        public bool CanAddDesignationScriptOnly
        {
            get { return _canAddDesignationScriptOnly; }
            set { Notifier.SetProperty(ref _canAddDesignationScriptOnly, value, nameof(CanAddDesignationScriptOnly)); OnPropertyChanged(nameof(HasAddInsertOptions)); }
        }
        public bool CanAddMediaScriptOnly
        {
            get { return _canAddMediaScriptOnly; }
            set { Notifier.SetProperty(ref _canAddMediaScriptOnly, value, nameof(CanAddMediaScriptOnly)); OnPropertyChanged(nameof(HasAddInsertOptions)); }
        }
        public bool CanAddTimelineScriptOnly
        {
            get { return _canAddTimelineScriptOnly; }
            set { Notifier.SetProperty(ref _canAddTimelineScriptOnly, value, nameof(CanAddTimelineScriptOnly)); OnPropertyChanged(nameof(HasAddInsertOptions)); }
        }
        public bool CanStampDocuments
        {
            get { return _canStampDocuments; }
            set { Notifier.SetProperty(ref _canStampDocuments, value, nameof(CanStampDocuments)); }
        }
        public bool CanCreateDocumentFrom
        {
            get { return _canCreateDocumentFrom; }
            set { Notifier.SetProperty(ref _canCreateDocumentFrom, value, nameof(CanCreateDocumentFrom)); }
        }
        public bool IsNotebookRoot
        {
            get { return _isNotebookRoot; }
            set { Notifier.SetProperty(ref _isNotebookRoot, value, nameof(IsNotebookRoot)); }
        }
        public bool IsNotebook
        {
            get { return _isNotebook; }
            set { Notifier.SetProperty(ref _isNotebook, value, nameof(IsNotebook)); }
        }
        public bool IsNonTargetNotebook
        {
            get { return _isNonTargetNotebook; }
            set { Notifier.SetProperty(ref _isNonTargetNotebook, value, nameof(IsNonTargetNotebook)); }
        }
        public bool IsNotebookContainer
        {
            get { return _isNotebookContainer; }
            set { Notifier.SetProperty(ref _isNotebookContainer, value, nameof(IsNotebookContainer)); }
        }
        public bool IsNativeFile
        {
            get { return _isNativeFile; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _isNativeFile,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                OnPropertyChanged(nameof(IsDepositionAnnotationOrNativeFile));
                OnPropertyChanged(nameof(IsNativeFile));
            }
        }
        public bool IsNotebookMedia
        {
            get { return _isNotebookMedia; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _isNotebookMedia,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                OnPropertyChanged(nameof(HasScriptOptions));
                OnPropertyChanged(nameof(IsNotebookMedia));
            }
        }
        /// <summary>
        /// Every Is property derived from the media type is raised when the type changes.
        /// </summary>
        public MediaType SelectedMediaType
        {
            get { return _selectedMediaType; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _selectedMediaType,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                OnPropertyChanged(nameof(IsDocument));
                OnPropertyChanged(nameof(IsTreatment));
                OnPropertyChanged(nameof(IsAudiovisual));
                OnPropertyChanged(nameof(IsAudiovisualSegment));
                OnPropertyChanged(nameof(IsDesignationScript));
                OnPropertyChanged(nameof(IsDesignationScene));
                OnPropertyChanged(nameof(IsMediaScript));
                OnPropertyChanged(nameof(IsMediaScene));                
                OnPropertyChanged(nameof(IsScriptRecord));
                OnPropertyChanged(nameof(IsDeposition));
                OnPropertyChanged(nameof(IsPage));
                OnPropertyChanged(nameof(IsMediaOrTimelineScene));
                OnPropertyChanged(nameof(IsMediaOrTimelineScript));
                OnPropertyChanged(nameof(IsDepositionAnnotationOrNativeFile));
                OnPropertyChanged(nameof(SelectedMediaType));
            }
        }
        /// <summary>
        /// Also true for clips and treatments, so it depends on both IsNativeFile and
        /// SelectedMediaType, whose setters raise it.
        /// </summary>
        public bool IsDepositionAnnotationOrNativeFile =>
            IsDeposition ||
            IsNativeFile ||
            SelectedMediaType == MediaType.Clip ||
            SelectedMediaType == MediaType.Treatment;
        public bool IsDeposition => SelectedMediaType == MediaType.Deposition;
        public bool IsDocument => SelectedMediaType == MediaType.Document;
        public bool IsTreatment => SelectedMediaType == MediaType.Treatment;
        public bool IsAudiovisual => SelectedMediaType == MediaType.Audiovisual;
        public bool IsAudiovisualSegment => SelectedMediaType == MediaType.AudiovisualSegment;
        public bool IsDesignationScript => SelectedMediaType == MediaType.DesignationScript;
        public bool IsDesignationScene => SelectedMediaType == MediaType.DesignationScene;
        public bool IsMediaScript => SelectedMediaType == MediaType.MediaScript;
        public bool IsScriptRecord => SelectedMediaType.IsScriptType();
        public bool IsMediaScene => SelectedMediaType == MediaType.MediaScene;
        /// <summary>
        /// Timeline checks also require the timelines feature flag.
        /// </summary>
        public bool IsTimelineScript => 
            SelectedMediaType == MediaType.TimelineScript &&
            Globals.HasFeature_Timelines;
        public bool IsTimelineScene =>
            SelectedMediaType == MediaType.TimelineScene &&
            Globals.HasFeature_Timelines;
        public bool IsPage => SelectedMediaType == MediaType.Page;
        public bool IsMediaOrTimelineScene => IsMediaScene || IsTimelineScene;
        public bool IsMediaOrTimelineScript => IsMediaScript || IsTimelineScript;
        public bool HasMediaScriptOptions
        {
            get { return _hasMediaScriptOptions; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _hasMediaScriptOptions,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                OnPropertyChanged(nameof(HasScriptOptions));
                OnPropertyChanged(nameof(HasMediaScriptOptions));
            }
        }
        public bool HasDesignationScriptOptions
        {
            get { return _hasDesignationScriptOptions; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _hasDesignationScriptOptions,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                OnPropertyChanged(nameof(HasScriptOptions));
                OnPropertyChanged(nameof(HasDesignationScriptOptions));
            }
        }
        public bool HasDesignationSceneOptions
        {
            get { return _hasDesignationSceneOptions; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _hasDesignationSceneOptions,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                OnPropertyChanged(nameof(HasScriptOptions));
                OnPropertyChanged(nameof(HasDesignationSceneOptions));
            }
        }
        public bool HasAVSegmentOptions
        {
            get { return _hasAVSegmentOptions; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _hasAVSegmentOptions,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                OnPropertyChanged(nameof(HasAVSegmentOptions));
            }
        }
        /// <summary>
        /// Media script options count only when the selection is not notebook media;
        /// IsNotebookMedia raises this too.
        /// </summary>
        public bool HasScriptOptions =>
            HasDesignationScriptOptions ||
            HasDesignationSceneOptions ||
            (HasMediaScriptOptions && !IsNotebookMedia);
        public bool CanAutoAdvance
        {
            get { return _canAutoAdvance; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _canAutoAdvance,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                OnPropertyChanged(nameof(CanAutoAdvance));
            }
        }
        /// <summary>
        /// Raised by each of the four setters below.
        /// </summary>
        public bool CanOptimizeOrCleanUp =>
            CanCleanupDocuments ||
            CanOptimizePdf ||
            CanOptimizeVideo ||
            CanOptimizeAudio;
        public bool CanCleanupDocuments
        {
            get { return _canCleanupDocuments; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _canCleanupDocuments,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                OnPropertyChanged(nameof(CanOptimizeOrCleanUp));
                OnPropertyChanged(nameof(CanCleanupDocuments));
            }
        }
        public bool CanShowScrollingText
        {
            get { return _canShowScrollingText; }
            set { Notifier.SetProperty(ref _canShowScrollingText, value, nameof(CanShowScrollingText)); }
        }
        public bool CanHideScrollingText
        {
            get { return _canHideScrollingText; }
            set { Notifier.SetProperty(ref _canHideScrollingText, value, nameof(CanHideScrollingText)); }
        }
        public bool CanOptimizePdf
        {
            get { return _canOptimizePdf; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _canOptimizePdf,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                OnPropertyChanged(nameof(CanOptimizeOrCleanUp));
                OnPropertyChanged(nameof(CanOptimizePdf));
            }
        }
        public bool CanOptimizeVideo
        {
            get { return _canOptimizeVideo; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _canOptimizeVideo,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                OnPropertyChanged(nameof(CanOptimizeOrCleanUp));
                OnPropertyChanged(nameof(CanOptimizeVideo));
            }
        }
        public bool CanOptimizeAudio
        {
            get { return _canOptimizeAudio; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _canOptimizeAudio,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                OnPropertyChanged(nameof(CanOptimizeOrCleanUp));
                OnPropertyChanged(nameof(CanOptimizeAudio));
            }
        }
        public bool CanMarkAsAdmitted
        {
            get { return _canMarkAsAdmitted; }
            set { Notifier.SetProperty(ref _canMarkAsAdmitted, value, nameof(CanMarkAsAdmitted)); }
        }
        public bool CanUnmarkAsAdmitted
        {
            get { return _canMarkAsUnadmitted; }
            set { Notifier.SetProperty(ref _canMarkAsUnadmitted, value, nameof(CanUnmarkAsAdmitted)); }
        }
        public bool CanMarkL1AsAdmitted
        {
            get { return _canMarkL1AsAdmtited; }
            set { Notifier.SetProperty(ref _canMarkL1AsAdmtited, value, nameof(CanMarkL1AsAdmitted)); }
        }
        /// <summary>
        /// Logged in ChangedProperties after a real change, which makes CommitChanges compare the
        /// scene values on close.
        /// </summary>
        public bool IsAutoAdvance
        {
            get { return _isAutoAdvance; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _isAutoAdvance,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                LogPropertyChanged(nameof(IsAutoAdvance));
                OnPropertyChanged(nameof(IsAutoAdvance));
            }
        }
        /// <summary>
        /// Also logged, so any change makes CommitChanges write both values to every scene that
        /// differs.
        /// </summary>
        public double AutoAdvanceWaitTime
        {
            get { return _autoAdvanceWaitTime; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _autoAdvanceWaitTime,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                LogPropertyChanged(nameof(AutoAdvanceWaitTime));
                OnPropertyChanged(nameof(AutoAdvanceWaitTime));
            }
        }
        /// <summary>
        /// The media tree this menu belongs to, typed so its selection can be read.
        /// </summary>
        public IMediaTreeViewModel Target => (IMediaTreeViewModel)base.Target;
        /// <summary>
        /// Raises HasNotebooks together with itself.
        /// </summary>
        public IReadOnlyArray<NotebookMenuItemViewModel> Notebooks
        {
            get { return _notebooks; }
            set
            {
                if (!Notifier.SetProperty(
                    ref _notebooks,
                    value,
                    out _,
                    useEqualsComparison: true))
                {
                    return;
                }
                OnPropertyChanged(nameof(HasNotebooks));
                OnPropertyChanged(nameof(Notebooks));
            }
        }
        public bool IsAddVariousEnabled
        {
            get { return _isAddVariousEnabled; }
            set { Notifier.SetProperty(ref _isAddVariousEnabled, value, nameof(IsAddVariousEnabled)); }
        }
        /// <summary>
        /// Computed from SelectedRecords; PrepareSelection raises it.
        /// </summary>
        public bool IsSingleSelected => SelectedRecords.Count == 1;
        /// <summary>
        /// False for a null or empty list.
        /// </summary>
        public bool HasNotebooks => Notebooks?.Count > 0;

        #endregion
    }
}
