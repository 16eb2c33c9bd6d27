using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.ViewModels
{
    /// <summary>
    /// Top of the tree. Its only child is the node for the file system root, and by default only
    /// folders are listed.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IFilesystemRootViewModel))]
    public class FilesystemRootViewModel : FilesystemItemViewModel, IFilesystemRootViewModel
    {
        public FilesystemRootViewModel(IFileBrowserContext treeContext, IMediaContext mediaContext, ITreeItemContext treeItemContext)
            : base(treeContext, mediaContext, treeItemContext)
        {
            ShowFiles = false;
            ShowFolders = true;
            AutoLoadRoot = true;
        }

        #region Public methods...

        /// <summary>
        /// Returns null when the node can be neither found nor created, and also when the load is
        /// cancelled.
        /// </summary>
        public async Task<IFilesystemItemViewModel?> ExpandPath(string path)
        {
            //  Find or create the node...
            var node = await FindOrCreateNode(path);
            if (node is null) return null;

            //  Pause briefly...
            await Task.Delay(100);

            //  Expand the node...
            ExpandToNode(node);

            //  Pause briefly...
            await Task.Delay(100);

            return node;
        }
        #endregion

        #region Protected methods...

        /// <summary>
        /// Nothing is read here, so the status goes unused. The result is always one item, the file
        /// system root.
        /// </summary>
        protected override Task<IReadOnlyArray<IFilesystemItem>> GetChildItems(IExecutionStatus status)
        {
            //  Get the file system root...
            var fileSystemRoot = FilesystemRoot;
            var items = ReadOnlyArray.AsReadOnlyArrayOf<IFilesystemItem>(fileSystemRoot);

            return Task.FromResult(items);
        }

        /// <summary>
        /// The only child here is the file system root node, so that node opens on its own.
        /// </summary>
        public override void InitializeChild(FilesystemItemViewModel child, IFilesystemItem item)
        {
            base.InitializeChild(child, item);
            child.AutoExpand = true;
        }

        #endregion

        #region Private functions...

        /// <summary>
        /// An existing node is returned without starting a load operation.
        /// </summary>
        private async Task<FilesystemItemViewModel?> FindOrCreateNode(string path)
        {
            //  Does the node already exist?
            var node = FindNode(path);
            if (node is not null) return node;

            //  Start a load operation...
            try
            {
                using var token = TreeContext.LoadOp.CreateToken();

                return await token.Run(async s =>
                {
                    //  Ensure the root is populated...
                    if (ChildCount is 0)
                    {
                        // The walk below first looks up the file system root node among this
                        // node's children, so that node has to exist.
                        await Reload(s);
                    }

                    //  Create the file system item...
                    var item = TreeContext.CreateFilesystemItem(path);

                    //  Create a list of items from the target to the root...
                    var parentChain = new List<IFilesystemItem>();
                    // Collects the items from the target up to FilesystemRoot, leaving the root
                    // out. The walk also stops when FindParent yields null. For root R and target
                    // R/a/b the chain is b, a.
                    for (var parent = item; parent?.IsEquivalent(FilesystemRoot) == false; parent = parent.FindParent())
                    {
                        parentChain.Add(parent);
                    }

                    //  Inserting the nodes starting at the root at the top and working down...
                    parentChain.Reverse();

                    // Each pass finds the node for nodeItem and adds the next item under it. For
                    // R/a/b it finds R and adds a, then finds a and adds b.
                    var nodeItem = FilesystemRoot;
                    node = this;

                    //  Skipping the root item, add each remaining item to the tree...
                    foreach (var child in parentChain)
                    {
                        node = node.FindChildren<FilesystemItemViewModel>(n => n.Item?.IsEquivalent(nodeItem) ?? false).FirstOrDefault();
                        if (node is null)
                        {
                            Log.Info("Unable to find parent node in browser tree.", LogAspect.FileExplorer_LoadFolderContents);
                            return null;
                        }

                        //  Add the child...
                        await node.AddItemChild(child, s);

                        //  Update the path...
                        nodeItem = child;
                    }

                    //  Try to find the node multiple times...
                    for (int tries = 5; tries >= 0; --tries)
                    {
                        //  Wait a brief time for the tree to update...
                        await Task.Delay(100);

                        //  Find the node in the tree again...
                        node = FindNode(nodeItem);

                        //  Did we find the node?
                        if (node != null) break;
                    }

                    //  Did we never actually create the directories?
                    if (node is null)
                    {
                        // Six lookups 100 ms apart (tries runs from 5 down to 0), about 600 ms in
                        // all, found nothing.
                        Log.Info("Unable to expand the file browser tree.", LogAspect.FileExplorer_LoadFolderContents);
                    }

                    return node;
                });
            }
            catch (OperationCanceledException)
            {
                //  This is fine...
            }

            // Reached only after cancellation.
            return null;
        }

        private void ExpandToNode(FilesystemItemViewModel node)
        {
            //  Expand the node's ancestors...
            foreach (var ancestor in node.FindAncestors<FilesystemItemViewModel>().Reverse().ToArray())
            {
                ancestor.IsExpanded = true;
            }

            //  Expand the node...
            node.IsExpanded = true;
        }

        private FilesystemItemViewModel? FindNode(string? path, FilesystemItemViewModel? searchRoot = null)
        {
            return FindNode(TreeContext.CreateFilesystemItem(path), searchRoot);
        }

        private FilesystemItemViewModel? FindNode(IFilesystemItem? item, FilesystemItemViewModel? searchRoot = null)
        {
            if (item is null) return null;

            // Matches by item equivalence, not by path text. It covers the search root and all its
            // descendants, and the first match wins.
            return (searchRoot ?? this).FindRelations<FilesystemItemViewModel>(RelationScope.CurrentAndDescendants, n => item.IsEquivalent(n.Item)).FirstOrDefault();
        }

        #endregion
    }
}
