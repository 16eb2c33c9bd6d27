/*
 * Turns each contextual-menu event raised in the media tree into a call on the bound menu view
 * model. Every handler reaches the model through Menu, which casts ViewModel to the concrete
 * MediaTreeContextualMenuViewModel, so a view model of any other type makes every item do nothing.
 * Each call's task is passed to HandleFaulted with LogAspect.UI instead of being awaited, so the
 * handler returns at once and the work finishes later. Only the add-to-notebook handlers look at
 * the event's source, to tell the submenu placeholder apart from the notebook items built beneath
 * it.
 */
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using MvvmCross;
using OblaRo.Extensions;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.Windows.Views;

namespace OblaRo.Views.MediaTrees {
  [ServiceRegistration]
  public partial class MediaTreeContextualMenuView: ContextualMenuViewBase<IMediaTreeContextualMenuViewModel> {

    /// <summary>
    /// Right-click menu for tree items, bound to IMediaTreeContextualMenuViewModel.
    /// </summary>
    public MediaTreeContextualMenuView(): base() {

      this.InitializeComponent();
    }

    /// <summary>
    /// The null-conditional calls in every handler depend on this cast: if ViewModel is null or
    /// only implements the interface, Menu is null and no command runs.
    /// </summary>
    MediaTreeContextualMenuViewModel? Menu => this.ViewModel as MediaTreeContextualMenuViewModel;

    void HandleAddSelectedToNewNotebookClick(object sender, RoutedEventArgs e) => this.Menu?.AddSelectedToNewNotebook().HandleFaulted(LogAspect.UI);
    // The submenu opens on its placeholder and loads the case's notebooks; a notebook's submenu loads the level below its children.
    void HandleAddToNotebookOpened(object sender, RoutedEventArgs e) {
      // Opened events from nested notebook items bubble up to this handler, so comparing
      // OriginalSource with sender separates them: equal means the placeholder itself opened,
      // otherwise the nested item's DataContext names the notebook. A nested element whose
      // DataContext is not a NotebookMenuItemViewModel is ignored.
      if (e.OriginalSource == sender) this.Menu?.LoadNotebooks().HandleFaulted(LogAspect.UI);
      else ((e.OriginalSource as FrameworkElement)?.DataContext as NotebookMenuItemViewModel)?.LoadGrandchildren(containersOnly: true).HandleFaulted(LogAspect.UI);
    }
    void HandleAddToNotebookClick(object sender, RoutedEventArgs e) {
      // The property pattern matches only a NotebookMenuItemViewModel whose Item is not null,
      // binding that Item to notebook; a click on the placeholder or on any other element changes
      // nothing.
      if ((e.OriginalSource as FrameworkElement)?.DataContext is NotebookMenuItemViewModel { Item: { } notebook }) this.Menu?.AddSelectedToNotebook(notebook).HandleFaulted(LogAspect.UI);
    }
    /// <summary>
    /// Clipboard commands are called on Menu.Target rather than on the menu model, and paste comes
    /// in three placements: into, before and after the selection.
    /// </summary>
    void HandleCopyClick(object sender, RoutedEventArgs e) => this.Menu?.Target.CopySelected().HandleFaulted(LogAspect.UI);
    void HandlePasteClick(object sender, RoutedEventArgs e) => this.Menu?.Target.PasteIntoSelection().HandleFaulted(LogAspect.UI);
    void HandlePasteBeforeClick(object sender, RoutedEventArgs e) => this.Menu?.Target.PasteBeforeSelection().HandleFaulted(LogAspect.UI);
    void HandlePasteAfterClick(object sender, RoutedEventArgs e) => this.Menu?.Target.PasteAfterSelection().HandleFaulted(LogAspect.UI);
    void HandleAddNotebookClick(object sender, RoutedEventArgs e) => this.Menu?.AddNotebookToSelected().HandleFaulted(LogAspect.UI);
    void HandleAddDesignationScriptClick(object sender, RoutedEventArgs e) => this.Menu?.AddDesignationScriptToSelected().HandleFaulted(LogAspect.UI);
    void HandleAddMediaScriptClick(object sender, RoutedEventArgs e) => this.Menu?.AddMediaScriptToSelected().HandleFaulted(LogAspect.UI);
    void HandleAddTimelineScriptClick(object sender, RoutedEventArgs e) => this.Menu?.AddTimelineScriptToSelected().HandleFaulted(LogAspect.UI);
    void HandleAddPagesClick(object sender, RoutedEventArgs e) => this.Menu?.AddPagesToSelected().HandleFaulted(LogAspect.UI);
    void HandleAddSegmentsClick(object sender, RoutedEventArgs e) => this.Menu?.AddSegmentsToSelected().HandleFaulted(LogAspect.UI);
    void HandleAddClipsClick(object sender, RoutedEventArgs e) => this.Menu?.AddClipsToSelected().HandleFaulted(LogAspect.UI);
    void HandleAddDesignationsClick(object sender, RoutedEventArgs e) => this.Menu?.AddDesignationsToSelected().HandleFaulted(LogAspect.UI);
    void HandleAddMediaIdsClick(object sender, RoutedEventArgs e) => this.Menu?.AddMediaIdsToSelected().HandleFaulted(LogAspect.UI);
    /// <summary>
    /// The flag picks the side: false inserts before the selection here, and the matching After
    /// handlers below pass true for the same seven kinds of item.
    /// </summary>
    void HandleInsertDesignationsBeforeClick(object sender, RoutedEventArgs e) => this.Menu?.InsertDesignationsAtSelected(false).HandleFaulted(LogAspect.UI);
    void HandleInsertClipsBeforeClick(object sender, RoutedEventArgs e) => this.Menu?.InsertClipsAtSelected(false).HandleFaulted(LogAspect.UI);
    void HandleInsertMediaIdsBeforeClick(object sender, RoutedEventArgs e) => this.Menu?.InsertMediaIdsAtSelected(false).HandleFaulted(LogAspect.UI);
    void HandleInsertNotebookBeforeClick(object sender, RoutedEventArgs e) => this.Menu?.InsertNotebookAtSelected(false).HandleFaulted(LogAspect.UI);
    void HandleInsertDesignationScriptBeforeClick(object sender, RoutedEventArgs e) => this.Menu?.InsertDesignationScriptAtSelected(false).HandleFaulted(LogAspect.UI);
    void HandleInsertMediaScriptBeforeClick(object sender, RoutedEventArgs e) => this.Menu?.InsertMediaScriptAtSelected(false).HandleFaulted(LogAspect.UI);
    void HandleInsertTimelineScriptBeforeClick(object sender, RoutedEventArgs e) => this.Menu?.InsertTimelineScriptAtSelected(false).HandleFaulted(LogAspect.UI);
    void HandleInsertDesignationsAfterClick(object sender, RoutedEventArgs e) => this.Menu?.InsertDesignationsAtSelected(true).HandleFaulted(LogAspect.UI);
    void HandleInsertClipsAfterClick(object sender, RoutedEventArgs e) => this.Menu?.InsertClipsAtSelected(true).HandleFaulted(LogAspect.UI);
    void HandleInsertMediaIdsAfterClick(object sender, RoutedEventArgs e) => this.Menu?.InsertMediaIdsAtSelected(true).HandleFaulted(LogAspect.UI);
    void HandleInsertNotebookAfterClick(object sender, RoutedEventArgs e) => this.Menu?.InsertNotebookAtSelected(true).HandleFaulted(LogAspect.UI);
    void HandleInsertDesignationScriptAfterClick(object sender, RoutedEventArgs e) => this.Menu?.InsertDesignationScriptAtSelected(true).HandleFaulted(LogAspect.UI);
    void HandleInsertMediaScriptAfterClick(object sender, RoutedEventArgs e) => this.Menu?.InsertMediaScriptAtSelected(true).HandleFaulted(LogAspect.UI);
    void HandleInsertTimelineScriptAfterClick(object sender, RoutedEventArgs e) => this.Menu?.InsertTimelineScriptAtSelected(true).HandleFaulted(LogAspect.UI);
    /// <summary>
    /// Each child sort by ID, name, date or highlighter calls its own method; scene and clip sorts
    /// follow.
    /// </summary>
    void HandleSortByIdClick(object sender, RoutedEventArgs e) => this.Menu?.SortChildrenById().HandleFaulted(LogAspect.UI);
    void HandleSortByNameClick(object sender, RoutedEventArgs e) => this.Menu?.SortChildrenByName().HandleFaulted(LogAspect.UI);
    void HandleSortByDateClick(object sender, RoutedEventArgs e) => this.Menu?.SortChildrenByDate().HandleFaulted(LogAspect.UI);
    void HandleSortByHighlighterClick(object sender, RoutedEventArgs e) => this.Menu?.SortChildrenByHighlighter().HandleFaulted(LogAspect.UI);
    /// <summary>
    /// Each scene-sort item sets exactly one of the three flags, so the page/line item calls
    /// SortChildDesignationScenes(false, false, true); this menu offers no combination of keys.
    /// </summary>
    void HandleSortScenesByDepositionClick(object sender, RoutedEventArgs e) => this.Menu?.SortChildDesignationScenes(byDeposition: true, byHighlighter: false, byPageLine: false).HandleFaulted(LogAspect.UI);
    void HandleSortScenesByHighlighterClick(object sender, RoutedEventArgs e) => this.Menu?.SortChildDesignationScenes(byDeposition: false, byHighlighter: true, byPageLine: false).HandleFaulted(LogAspect.UI);
    void HandleSortScenesByPageLineClick(object sender, RoutedEventArgs e) => this.Menu?.SortChildDesignationScenes(byDeposition: false, byHighlighter: false, byPageLine: true).HandleFaulted(LogAspect.UI);
    void HandleSortClipsByTimecodeClick(object sender, RoutedEventArgs e) => this.Menu?.SortClipsByTimecode().HandleFaulted(LogAspect.UI);
    /// <summary>
    /// Show and hide are separate items bound to separate methods rather than one toggle.
    /// </summary>
    void HandleShowScrollingTextClick(object sender, RoutedEventArgs e) => this.Menu?.ShowScrollingText().HandleFaulted(LogAspect.UI);
    void HandleHideScrollingTextClick(object sender, RoutedEventArgs e) => this.Menu?.HideScrollingText().HandleFaulted(LogAspect.UI);
    void HandleRemoveDesignationOverlapsClick(object sender, RoutedEventArgs e) => this.Menu?.RemoveDesignationOverlaps().HandleFaulted(LogAspect.UI);
    void HandleRemoveDuplicatesClick(object sender, RoutedEventArgs e) => this.Menu?.RemoveDuplicates().HandleFaulted(LogAspect.UI);
    /// <summary>
    /// Like the Add and Insert handlers, these take no arguments and leave the choice of items to
    /// the menu model's current selection.
    /// </summary>
    void HandleCreateDesignationScriptClick(object sender, RoutedEventArgs e) => this.Menu?.CreateNewDesignationScriptFromSelected().HandleFaulted(LogAspect.UI);
    void HandleMergePageToPageClick(object sender, RoutedEventArgs e) => this.Menu?.MergeSelectedPageToPage().HandleFaulted(LogAspect.UI);
  }
}
