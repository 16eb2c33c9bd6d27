/*
 * Wraps a Notebook record as a media-tree menu node. Load reads a parent's non-media child
 * notebooks from the repository and sorts them by DisplayOrder, then AutoId. LoadChildren fills
 * Children for a whole batch of nodes with one repository read, splitting the results by ParentId.
 * Publish either opens a native notebook's file in the default app or shows the notebook's
 * attachment through the presentation context. A ChildCollectionChanged event from the wrapped
 * notebook clears Children, so they must be loaded again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.ViewModels.Presentation;
using OblaRo.Services;
using IRepository = OblaRo.Services.IRepository;

#nullable enable
namespace OblaRo.ViewModels.MediaTrees
{
    public class NotebookMenuItemViewModel : ObservableObject
    {
        /// <summary>
        /// Null when the node wraps no notebook, because the subscription is made only for a
        /// non-null item.
        /// </summary>
        private readonly WeakEventSubscription<Notebook, CollectionChangeEventArgs>? _childChangeSub;
        private IReadOnlyArray<NotebookMenuItemViewModel> _children = ReadOnlyArray<NotebookMenuItemViewModel>.Empty;

        public NotebookMenuItemViewModel(Notebook? item, IRepository repo, IPresentationContext presentation)
        {
            Repository = repo;
            Item       = item;
            Presentation = presentation;

            _childChangeSub = item?.WeakSubscribe<Notebook, CollectionChangeEventArgs>("ChildCollectionChanged", HandleChildrenChanged);
        }

        /// <summary>
        /// Nodes built here have no repository or presentation, so LoadGrandchildren and Publish do
        /// nothing for them.
        /// </summary>
        public NotebookMenuItemViewModel()
        {
            Repository   = null;
            Item         = null;
            Presentation = null;
        }

        protected IPresentationContext? Presentation { get; }

        protected IRepository? Repository { get; }
        /// <summary>
        /// Shows "Loading..." when there is no item or the item's Name is null.
        /// </summary>
        public string DisplayName => Item?.Name ?? "Loading...";

        public Notebook? Item { get; }

        public IReadOnlyArray<NotebookMenuItemViewModel> Children
        {
            get { return _children; }

            set { Notifier.SetProperty(ref _children, value, nameof(Children)); }
        }

        public async Task Publish()
        {
            var presentation = Presentation;

            // When a presentation context exists, a native notebook returns after this block even
            // if the path is null or the file is missing. It never reaches the attachment branch
            // below.
            if (Item?.IsNative == true && presentation != null) 
            {
                var absolutePath = Item.GetAbsoluteNativeFilePath();    

                if (absolutePath != null) 
                {
                    var fileName = Path.GetFileName(absolutePath);

                    if (presentation.FileManager.IsFile(absolutePath)) 
                    {
                        if (presentation.FileManager.OpenInDefaultApp(absolutePath)) 
                        {
                            presentation.AppMessenger.Notify("Opening '" + fileName + "'...");

                            // Blanking happens only after the file opened successfully. A failed
                            // open produces no message.
                            if (presentation.NavigationService.Presentation.IsPresentingOffAir) 
                            {
                                await presentation.PresentationContent.Blank();
                            }
                        }
                    }

                    else 
                    {
                        presentation.AppMessenger.Notify("File not found: '" + fileName + "'.");
                    }
                }

                return;
            }

            // The `is var` pattern always matches, so the explicit null check is what actually
            // filters out a missing attachment.
            if (Item?.Attachment is var attachment && attachment != null && Presentation != null) 
            {
                await Presentation.PresentationContent.ShowMedia(attachment);
            }
        }

        public async Task LoadGrandchildren(bool containersOnly)
        {
            var repo           = Repository;
            // Takes the current Children snapshot, so each of those children gets its own Children
            // loaded and the tree stays one level ahead of what is shown.
            var childrenToLoad = Children;
            var presentation   = Presentation;

            if (repo != null && presentation != null) 
            {
                await LoadChildren(childrenToLoad, containersOnly, repo, presentation);
            }
        }

        public static async Task LoadChildren(IReadOnlyArray<NotebookMenuItemViewModel> parents, bool containersOnly, IRepository repo, IPresentationContext presentation)
        {
            if (parents == null || parents.Count == 0)
            {
                return;
            }
                
            // Only parents whose notebook reports ChildCount > 0 are queried, and their keys are
            // deduplicated. The loop below still assigns every parent, so the others get an empty
            // array.
            var parentKeys = parents.Where(p => p.Item?.ChildCount > 0).SelectDistinctToArray(p => p.Item!.PrimaryKey);
            var filter = new RecordFilterList(RecordFilterCombineMethod.And)
            {
                new NotebookParentKeyInFilter(parentKeys), 
            };

            if (containersOnly) 
            {
                // With containersOnly set, media and native notebooks are both left out, so only
                // notebooks that can hold other notebooks remain.
                filter.Add(new NotebookIsMediaFilter(false));
                filter.Add(new NotebookIsNativeFilter(false));
            }    

            var children  = await repo.Read(r => r.Select<Notebook>(new RecordRange(filter))); 

            foreach (var parent in parents) 
            {
                // Matches children by ParentId, then sorts them. For example, (DisplayOrder 2,
                // AutoId 9), (1, 12) and (1, 4) end up in AutoId order 4, 12, 9.
                var myChildren = children
                    .Where(n => n.ParentId == parent.Item?.PrimaryKey)
                    .OrderBy(n => n.DisplayOrder)
                    .ThenBy(n => n.AutoId)
                    .SelectToArray(n => new NotebookMenuItemViewModel(n, repo, presentation))
                    .AsReadOnlyArray();
                    
                parent.Children = myChildren;
            }
        }

        public static async Task<IReadOnlyArray<NotebookMenuItemViewModel>> Load(Notebook? parent, IRepository repo, IPresentationContext presentation)
        {
            // A null parent queries parent key 0. Unlike LoadChildren, native notebooks are not
            // excluded here.
            var filter = new RecordFilterList(RecordFilterCombineMethod.And)
            {
                new NotebookParentKeyFilter(parent?.AutoId ?? 0), 
                new NotebookIsMediaFilter(false),
            };

            var children  = await repo.Read(r => r.Select<Notebook>(new RecordRange(filter))); 

            return children
                .OrderBy(n => n.DisplayOrder)
                .ThenBy(n => n.AutoId)
                .Select(n => new NotebookMenuItemViewModel(n, repo, presentation)) 
                .ToReadOnly();
        }

        /// <summary>
        /// Clears the children instead of reloading them, so a later LoadChildren or
        /// LoadGrandchildren call must rebuild them.
        /// </summary>
        private void HandleChildrenChanged(object? sender, CollectionChangeEventArgs e)
        {
            Children = ReadOnlyArray<NotebookMenuItemViewModel>.Empty;
        }
    }
}
