/*
 * Runs a record search for a tree view model and fills its tree with the results: a flat list of
 * media records, notebooks placed under their parent folders, or both. Search picks the branches
 * from the filters and record source, hands them a child execution status that it cancels when
 * they finish, and adds up their match counts and "more results" flags. The media branch replaces
 * the root's children in one locked SetItems call. The notebook branch first adds notebooks
 * matched by name, then pages through notebook media in batches of 500 until the requested count
 * is reached. AddMatches tracks progress by writing "TRVM_IsMatch" into matched notebooks'
 * metadata, counting marked nodes already in the tree, and fetching missing ancestors so matches
 * can be attached under their folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Diagnostics;

namespace OblaRo.ViewModels
{
    public static class TreeRecordRootSearchExtensions
    {
        public static async Task<TreeSearchResultInfo> Search(this ITreeRecordRootViewModel vm
            , IRecordSearchOptions options
            , ICaseContext caseContext
            , IExecutionStatus status)
        {
            // Both branches get this child status rather than the caller's, and the finally block
            // cancels it once they end.
            var searchStatus = new ExecutionStatus(status, true, ExecutionHint.None);
            bool hasMoreResults = false;

            // A search that is already cancelled returns zero matches and leaves the tree and its
            // sorter untouched.
            if (searchStatus.CancellationToken.IsCancellationRequested)
            {
                return new(0, options.ResultRange, false);
            }

            var matchCount = 0;

            var sw = Stopwatch.StartNew();

            // A non-blank query sets the children's sorter to null; a blank query calls
            // RefreshSorter instead.
            if (!string.IsNullOrWhiteSpace(options.Query))
            {
                ((ITreeRecordViewModel)vm).Children.Sorter = null;
            }
            else
            {
                vm.RefreshSorter();
            }

            try
            {
                // Media
                bool isNotebookSearch = (options.Filters?.Any(s => s.NotebookType != null) ?? false)
                    || vm.RecordSource is NotebookRecordSource;

                // The media branch is skipped only for a notebook search that has no filter asking
                // for non-notebook media; in that case the root's children are cleared instead.
                // When both branches run, notebook nodes are added after SetItems has replaced the
                // children with media results.
                if ((options.Filters?.Any(s => s.IsAnyMedia && s.IsNotebookMedia != true) ?? false) || !isNotebookSearch)
                {
                    Log.DebugOut($"Searching media for '{options.Query}'...");

                    // SearchMedia's cancellation check is not caught here, so its
                    // OperationCanceledException reaches the caller after the finally block runs.
                    var mediaRsi = await SearchMedia(vm, options, caseContext, searchStatus);

                    if (mediaRsi.AreMoreResultsAvailable) { hasMoreResults = true; }

                    // matchCount is the sum of both branches, and hasMoreResults is true if either
                    // branch reported more.
                    matchCount += mediaRsi.Count;
                }
                else
                {
                    ((ITreeRecordViewModel)vm).Children.ClearAll();
                }

                // Notebooks
                if (isNotebookSearch)
                {
                    Log.DebugOut($"Searching notebook for '{options.Query}'...");

                    var nbRsi = await SearchNotebooks(vm, options, caseContext, searchStatus);

                    if (nbRsi.AreMoreResultsAvailable) { hasMoreResults = true; }

                    matchCount += nbRsi.Count;
                }
            }
            finally
            {
                searchStatus.Cancel(); // Redundant but this makes it obvious in the logs why the search ended.

                sw.Stop();

                Log.DebugOut($"Finished search for '{options.Query}' ({sw.ElapsedMilliseconds:N0} ms).");
            }

            return new(matchCount, options.ResultRange, hasMoreResults);
        }

        /// <summary>
        /// Queries the repository for media records in the requested range and replaces the root's
        /// children with them, reporting the resulting child count.
        /// </summary>
        static async Task<TreeSearchResultInfo> SearchMedia(ITreeRecordRootViewModel vm
            , IRecordSearchOptions options
            , ICaseContext caseContext
            , IExecutionStatus status)
        {
            bool hasMoreResults = false;

            var perf = PerformanceTimer.StartNew($"\"{options.Query}\"");

            try
            {
                status.ThrowIfCancellationRequested();

                string statusMessage = $"Searching media";
                if (!string.IsNullOrWhiteSpace(options.Query)) statusMessage += $" for '{options.Query}'";
                status.Message = $"{statusMessage}...";

                var mediaMatches = ReadOnlyArray<IMediaRecord>.Empty;
                {
                    using var repo = await caseContext.Repository.OpenRead();

                    // One record past End is requested so that a surplus shows whether more
                    // results exist. Math.Min caps End at int.MaxValue - 1 before adding 1, so an
                    // End of int.MaxValue does not overflow; a range of 0..99 is requested as
                    // 0..100.
                    var rangeOptions = new RecordSearchOptions(options)
                    {
                        ResultRange = new(options.ResultRange.Begin, Math.Min(options.ResultRange.End, int.MaxValue - 1) + 1),
                    };
                    mediaMatches = (await repo.FindRecords(rangeOptions, status.CancellationToken)).ToReadOnly<IMediaRecord>();
                }

                // Don't add them until after we've asynchronously gathered the sequence.  Otherwise we might get collection modified errors.
                using (TimedLocker.Lock(vm.Children.SyncRoot))
                {
                    // Only Length records are shown, and the extra record only sets the flag: with
                    // Length 100 and 101 records fetched, 100 are set and hasMoreResults becomes
                    // true.
                    var mediaMatchesToAdd = mediaMatches.Take(options.ResultRange.Length).ToReadOnly();

                    if (mediaMatchesToAdd.Count < mediaMatches.Count)
                    {
                        hasMoreResults = true;
                    }

                    vm.Children.SetItems(mediaMatchesToAdd, status);
                }
            }
            finally
            {
                perf.Stop();
            }

            // The count reported is vm.ChildCount after SetItems, not the number of fetched
            // records.
            return new TreeSearchResultInfo(vm.ChildCount, options.ResultRange, hasMoreResults);
        }

        /// <summary>
        /// Adds notebooks matching the query by name first, then notebooks with attachments found
        /// through notebook media, both through AddMatches. The loop stops once the marked total
        /// reaches the range length.
        /// </summary>
        static async Task<TreeSearchResultInfo> SearchNotebooks(ITreeRecordRootViewModel vm
            , IRecordSearchOptions options
            , ICaseContext caseContext
            , ExecutionStatus status)
        {
            bool hasMoreResults = false;

            int matchCount = 0;

            var perf = PerformanceTimer.StartNew($"\"{options.Query}\"");

            try
            {
                string statusMessage = $"Searching notebooks";
                if (!string.IsNullOrWhiteSpace(options.Query)) statusMessage += $" for '{options.Query}'";
                status.Message = $"{statusMessage}...";

                // Matches notebook names that are folders first.
                var matchesOfFolderNames = await caseContext.Repository.Read(async r =>
                {
                    // The filters are OR-combined, so a notebook meeting either the container or
                    // the native-file criterion is selected. Match levels at or above
                    // ContainsWholeWord use the Contains filters and lower levels the name
                    // filters. With a blank query, every container or native notebook matches.
                    var notebookFilters = new RecordFilterList(RecordFilterCombineMethod.Or);

                    if (options.Filters?.Any(f => f.IsNotebookContainer == true) ?? false)
                    {
                        if (!string.IsNullOrWhiteSpace(options.Query))
                        {
                            if (options.QueryMatchLevel >= RecordSearchQueryMatchLevel.ContainsWholeWord)
                            {
                                notebookFilters.Add(new NotebookNameContainsFilter(options.Query));
                            }
                            else
                            {
                                notebookFilters.Add(new NotebookNameFilter(options.Query));
                            }
                        }
                        else
                        {
                            notebookFilters.Add(new NotebookIsContainerFilter(true));
                        }
                    }

                    if (options.Filters?.Any(f => f.IsNotebookNativeFile == true) ?? false)
                    {
                        if (!string.IsNullOrWhiteSpace(options.Query))
                        {
                            if (options.QueryMatchLevel >= RecordSearchQueryMatchLevel.ContainsWholeWord)
                            {
                                notebookFilters.Add(new NotebookNativeFilenameContainsFilter(options.Query));
                            }
                            else
                            {
                                notebookFilters.Add(new NotebookNativeFilenameFilter(options.Query));
                            }
                        }
                        else
                        {
                            notebookFilters.Add(new NotebookIsNativeFilter(true));
                        }
                    }

                    // Don't implode if you add all records at once.
                    var range = options.ResultRange;
                    // As with media, one extra record is requested so AddMatches can see a
                    // surplus; the Length check skips the extra record when the range already
                    // spans int.MaxValue.
                    if (range.Length < int.MaxValue) { range = new(options.ResultRange.Begin, options.ResultRange.End + 1); }

                    var notebookRange = new RecordRange(notebookFilters, range);

                    return (await r.Select<Notebook>(notebookRange));
                });

                {
                    var rsi = await AddMatches(matchesOfFolderNames, vm, options.ResultRange, caseContext, status);
                    // rsi.Count is the total of marked matches in the tree, not only this call's
                    // matches, so reaching Length here skips the batch loop entirely.
                    if (rsi.Count >= rsi.ResultRange.Length)
                    {
                        // If name-matched notebooks add up the requested result range, just return that.
                        return rsi;
                    }
                    else if (rsi.AreMoreResultsAvailable)
                    {
                        hasMoreResults = true;
                    }

                    matchCount += rsi.Count;
                }

                // If that's not satisfied, return in ID order as far as we need for the request.
                int batchSize = 500;
                // Batches start at the requested Begin and move forward by 500 per pass. The loop
                // ends when the marked total reaches Length, when a batch comes back empty, or on
                // cancellation.
                int batchStart = options.ResultRange.Begin;
                while (matchCount < options.ResultRange.Length)
                {
                    status.ThrowIfCancellationRequested();

                    // Passing the cap cancels the status and throws; the catch below turns that
                    // into a result with didCancel set, so the caller gets no exception.
                    if (batchStart > 1_000_000)
                    {
                        // Arbitrary limit to avoid infinite loop.
                        Log.Warning($"Notebook search forcibly terminated at {batchStart}", LogAspect.MediaTree_Search);

                        status.Cancel();
                        throw new OperationCanceledException();
                    }

                    // With batchStart 0 this batch covers 0 to 499, and the next one starts at
                    // 500.
                    var batchRange = new RangeI(batchStart, batchStart + batchSize - 1);
                    batchStart += batchSize;

                    // Only notebook-media filters are kept, and a notebook-media filter with no
                    // MediaType is widened by adding every media type filter.
                    var batchNotebookFilters = options.Filters?.Where(o => o.IsNotebookMedia == true).ToList() ?? new();
                    if (batchNotebookFilters.Any(q => q.IsNotebookMedia == true && q.MediaType == null))
                    {
                        batchNotebookFilters.AddRange(RecordSearchFilter.AllMediaTypes);
                    }
                    var batchOpts = new RecordSearchOptions(options)
                    {
                        Filters = batchNotebookFilters,
                        ResultRange = batchRange,
                    };

                    var batchMatches = await caseContext.Repository.Read(async r =>
                    {
                        return await r.FindRecords(batchOpts, status.CancellationToken);
                    });

                    if (batchMatches.Count == 0) { break; }

                    status.ThrowIfCancellationRequested();

                    var matchIds = batchMatches.SelectToReadOnly(m => m.DatabaseId);
                    // The matched records are reduced to their database ids, then to the Notebook
                    // ids among them that have attachments. Those notebooks are loaded by primary
                    // key and passed to AddMatches.
                    var matchIdsWithAttachments = (await caseContext.Repository.Read(r =>
                        r.FindDatabaseIdsHavingAttachments(matchIds, false))).Where(i => i.Is<Notebook>());

                    var primaryKeysWithAttachments = matchIdsWithAttachments.Select(i => i.PrimaryKey).ToReadOnly();

                    var notebookFilter = new PrimaryKeyInFilter(primaryKeysWithAttachments);

                    var batchNotebookMatches = await caseContext.Repository.Read(r =>
                        r.Select<Notebook>(new RecordRange(notebookFilter), status));

                    var rsi = await AddMatches(batchNotebookMatches, vm, options.ResultRange, caseContext, status);

                    if (rsi.AreMoreResultsAvailable)
                    {
                        hasMoreResults = true;
                    }

                    // AddMatches reports the running total of marked matches, not just this batch.
                    matchCount = Math.Max(matchCount, rsi.Count);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from this method, from AddMatches or from the batch cap returns the
                // counts gathered so far, with didCancel set.
                return new(matchCount, options.ResultRange, hasMoreResults, didCancel: true);
            }
            finally
            {
                perf.Stop();

                Log.DebugOut($"Finished notebook search for '{options.Query}'.");
            }

            return new(matchCount, options.ResultRange, hasMoreResults);
        }

        /// <summary>
        /// Marks matches up to the space left in the result range, loads their ancestors that are
        /// not yet in the tree, and attaches each notebook under its parent node or under the root.
        /// It returns the running total of marked matches.
        /// </summary>
        static async Task<TreeSearchResultInfo> AddMatches(IReadOnlyList<Notebook> matches
            , ITreeRecordRootViewModel vm
            , RangeI resultRange
            , ICaseContext caseContext
            , ExecutionStatus status)
        {
            if (matches.Count == 0) return new(0, resultRange, false);

            // Gather all ancestors of the matches.
            var allLoadedNodes = vm.Descendants.OfType<ITreeRecordViewModel>().ToReadOnly();

            // Matches already in the tree are counted through their TRVM_IsMatch metadata, so
            // repeated calls within one search add up toward the same limit.
            int previousMatchCount = allLoadedNodes.Count(n => n.Item?.Metadata.ContainsKey("TRVM_IsMatch") == true);

            int remainingDisplayableResultCount = matches.Count;

            // With Length 50 and 45 already marked there is room for 5; given 10 matches, 5 are
            // taken, currentMatchCount becomes 50 and hasMore is true. If previousMatchCount
            // exceeds Length this value is negative and Take yields nothing.
            var remainingDisplayableResults = resultRange.Length - previousMatchCount;

            var matchesToAdd = matches.Take(remainingDisplayableResults).ToReadOnly();

            int currentMatchCount = previousMatchCount + matchesToAdd.Count;
            bool hasMore = matchesToAdd.Count < remainingDisplayableResultCount;

            foreach(var match in matchesToAdd)
            {
                // Marking happens before the cancellation check, so taken matches stay marked even
                // if the method returns early below.
                match.Metadata.TryAdd("TRVM_IsMatch", "1");
            }

            try
            {
                status.ThrowIfCancellationRequested();

                // A full page cancels the shared status, so the next ThrowIfCancellationRequested
                // in SearchNotebooks throws and ends its loop.
                if (previousMatchCount >= resultRange.Length)
                {
                    status.Cancel();

                    return new(previousMatchCount, resultRange, hasMore);
                }

                // Every ancestor key of every match is collected, and keys of nodes already loaded
                // are removed so only missing folders are fetched; loaded nodes with no Item add
                // key 0 to the exclusion.
                var ancestorIds = matchesToAdd.Select(m => m.DatabaseId)
                    .SelectMany(i => i.AncestorPrimaryKeys ).ToReadOnly();

                List<ITreeRecordViewModel> toExpand = new();

                var notebookFilter = new PrimaryKeyInFilter(ancestorIds
                    .Except(allLoadedNodes.Select(i => i.Item?.PrimaryKey ?? 0).Distinct()).ToReadOnly());

                // The fetched ancestors and the matches are combined and sorted by DatabaseId. A
                // notebook is attached only if its parent node already exists, so this order
                // decides which notebooks find their parents.
                var notebooks = (await caseContext.Repository.Read(r => r.Select<Notebook>(new RecordRange(notebookFilter), status)))
                    .Concat(matchesToAdd)
                    .ToReadOnly()
                    .OrderBy(a => a.DatabaseId)
                    .ToReadOnly();

                // Notebooks are attached five at a time, with a 200 ms delay after each group.
                foreach (var batch in notebooks.Batch(5))
                {
                    foreach(var m in batch)
                    {
                        status.ThrowIfCancellationRequested();

                        int parentId = m.ParentId;


                        // A ParentId of 0 puts the notebook directly under the root, unless an
                        // equivalent item is already there.
                        if (m.ParentId == 0)
                        {
                            var root = vm;

                            if (!root.Children.Any(c => c.Item.IsEquivalent(m)))
                            {
                                var matchNode = CreateNode(m, vm.TreeContext);

                                root.Children.TryAdd(matchNode);
                            }

                            continue;
                        }

                        // The parent lookup searches the loaded descendants, including nodes added
                        // earlier in this loop; a notebook whose parent is not found is skipped.
                        var folder = vm.FindDescendants<ITreeRecordViewModel>().FirstOrDefault(i => i.Item?.PrimaryKey == parentId);

                        if (folder == null)
                        {
                            folder = toExpand.FirstOrDefault(i => i.Item?.PrimaryKey == parentId);
                            if (folder == null) continue;
                        }

                        if (!folder.Children.Any(c => c.Item.IsEquivalent(m)))
                        {
                            var matchNode = CreateNode(m, vm.TreeContext);
                            folder.Children.TryAdd(matchNode);
                            // This removes the false override that CreateNode gives a container
                            // with no children, because the folder now has a child.
                            folder.IsExpandableOverride = null;
                        }

                        // The parent is expanded even when the child was already present.
                        folder.IsExpanded = true;
                    }

                    await Task.Delay(200);
                }

                return new(currentMatchCount, resultRange, hasMore);
            }
            catch (OperationCanceledException)
            {
                // On cancellation, currentMatchCount still includes every match marked above, even
                // those not attached yet.
                return new(currentMatchCount, resultRange, hasMore, didCancel: true);
            }
        }

        /// <summary>
        /// Creates a node through the tree context and sets its item to the notebook.
        /// Non-containers are returned as they are; containers get AutoLoadChildren turned off, and
        /// containers with no children are also marked as not expandable.
        /// </summary>
        static ITreeRecordViewModel CreateNode(Notebook notebook, IMediaTreeContext ctx)
        {
            var node = ctx.CreateNode();

            node.Item = notebook;

            if (!notebook.IsContainer) { return node; }
            node.AutoLoadChildren = false;
            if (notebook.Children.Count == 0) { node.IsExpandableOverride = false; }

            return node;
        }
    }
}
