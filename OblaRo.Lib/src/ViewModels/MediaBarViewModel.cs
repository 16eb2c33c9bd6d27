/*
 * Keeps the media bar's seven fixed tabs and any number of sidebars, and the tree that is
 * currently active among them. A ShowInMediaBarMessage leads to SelectRecord, which picks trees by
 * record type, opens them, expands to an ancestor and then selects the record. Selection changes
 * in any tab or sidebar are merged over a 250 ms window and sent on as a
 * RecordSelectionChangedMessage, unless the selection matches the last one sent. Tab handlers are
 * attached only while the view is shown, but sidebar handlers follow additions to and removals
 * from Sidebars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Transcripts;
using CommunityToolkit.Mvvm.Input;

namespace OblaRo.ViewModels
{
  [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IMediaBarViewModel))]
  public class MediaBarViewModel : MediaBarViewModelBase, IMediaBarViewModel
  {
    /// <summary>
    /// The concrete class only passes its injected tabs, toolkit and context through to the base
    /// class.
    /// </summary>
    public MediaBarViewModel(
      MediaTrees.IDocumentsTabViewModel documentsTabModel,
      MediaTrees.IAudiovisualsTabViewModel videosTabModel,
      MediaTrees.ITranscriptsTabViewModel transcriptsTabModel,
      MediaTrees.IDesignationsTabViewModel designationsTabModel,
      MediaTrees.IMediaScriptsTabViewModel presentationsTabModel,
      MediaTrees.ITimelineScriptsTabViewModel timelineScriptsTabModel,
      MediaTrees.INotebooksTabViewModel notebooksTabModel,
      ITranscriptToolkit transcriptToolkit,
      IViewModelContext viewModelContext)
      : base(documentsTabModel, videosTabModel, transcriptsTabModel, designationsTabModel, presentationsTabModel, timelineScriptsTabModel, notebooksTabModel, transcriptToolkit, viewModelContext)
    { }
  }

  public abstract class MediaBarViewModelBase : DockableViewModelBase
  {
    /// <summary>
    /// Holds the last selection that was broadcast, so that a repeat of the same selection is not
    /// sent again. It starts empty, so the first non-empty selection is always sent.
    /// </summary>
    IReadOnlyArray<ICaseRecord> _previousSelection = ReadOnlyArray<ICaseRecord>.Empty;
    /// <summary>
    /// Set by a tree's Activated event or to the last sidebar added, and read by OnRecordSelected
    /// to decide which selection to broadcast.
    /// </summary>
    MediaTrees.IMediaTreeViewModel _activeContent;

    protected MediaBarViewModelBase(
      MediaTrees.IDocumentsTabViewModel documentsTabModel,
      MediaTrees.IAudiovisualsTabViewModel videosTabModel,
      MediaTrees.ITranscriptsTabViewModel transcriptsTabModel,
      MediaTrees.IDesignationsTabViewModel designationsTabModel,
      MediaTrees.IMediaScriptsTabViewModel mediaScriptsTabModel,
      MediaTrees.ITimelineScriptsTabViewModel timelineScriptsTabModel,
      MediaTrees.INotebooksTabViewModel notebooksTabModel,
      ITranscriptToolkit transcriptToolkit,
      IViewModelContext viewModelContext
    ) : base(viewModelContext)
    {
      TranscriptToolkit = transcriptToolkit;
      DocumentsTabModel = documentsTabModel;
      AudiovisualsTabModel = videosTabModel;
      TranscriptsTabModel = transcriptsTabModel;
      DesignationsTabModel = designationsTabModel;
      MediaScriptsTabModel = mediaScriptsTabModel;
      TimelineScriptsTabModel = timelineScriptsTabModel;
      NotebooksTabModel = notebooksTabModel;

      // The order matters because CurrentMediaTab returns the first opened tab in this order, so
      // the documents tab wins when several tabs report being opened.
      MediaTabs.AddRange(ReadOnlyArray.Create<MediaTrees.IMediaTabViewModel>(
        documentsTabModel,
        videosTabModel,
        transcriptsTabModel,
        designationsTabModel,
        mediaScriptsTabModel,
        timelineScriptsTabModel,
        notebooksTabModel));

      _activeContent = DocumentsTabModel;
      DisplayName = Properties.Resources.MediaBar_Caption;
      TimelineScriptsTabModel.IsVisible = false;
      // This is subscribed once for the object's lifetime, so sidebars are wired up whenever they
      // are added, even while the view is hidden.
      Sidebars.ItemsChanged += HandleSidebarsItemsChanged;

      OblaRoContext.AppMessenger.Register<ShowInMediaBarMessage>(this, HandleShowInMediaBarMessage);
    }

    public ObservableList<MediaTrees.IMediaTabViewModel> MediaTabs { get; } = [];
    public ObservableList<MediaTrees.IMediaSidebarViewModel> Sidebars { get; } = [];

    protected ITranscriptToolkit TranscriptToolkit { get; }

    public MediaTrees.IMediaTreeViewModel ActiveContent
    {
      get { return _activeContent; }
      set { Notifier.SetProperty(ref _activeContent, value); }
    }

    public MediaTrees.IMediaTabViewModel CurrentMediaTab
    {
      // Returns null when no tab is opened, and the callers handle that case.
      get { return MediaTabs.FirstOrDefault(t => t.IsOpened); }
    }

    public MediaTrees.IDocumentsTabViewModel DocumentsTabModel { get; }

    public MediaTrees.IAudiovisualsTabViewModel AudiovisualsTabModel { get; }

    public MediaTrees.ITranscriptsTabViewModel TranscriptsTabModel { get; }
    
    public MediaTrees.IDesignationsTabViewModel DesignationsTabModel { get; }

    public MediaTrees.IMediaScriptsTabViewModel MediaScriptsTabModel { get; }

    public MediaTrees.ITimelineScriptsTabViewModel TimelineScriptsTabModel { get; }

    public MediaTrees.INotebooksTabViewModel NotebooksTabModel { get; }

    /// <summary>
    /// Looks up trees for the ancestor first and falls back to the record itself. With ignoreFocus
    /// false, only one tree is kept. For example, a MediaScene with two script sidebars gives [tab,
    /// sidebar1, sidebar2]; if no tree in it was last focused, the tab alone remains. Selection
    /// runs only after the trees are opened and any expansion has finished.
    /// </summary>
    public async Task SelectRecord(ICaseRecord record, ICaseRecord treeAncestor = null, bool bringToTop = false, bool doNotChangeMediaBarTab = false, bool doNotExpand = false, bool ignoreFocus = false)
    {
      var trees = FindTreesForRecord(treeAncestor, doNotChangeMediaBarTab, !ignoreFocus);
      
      if (trees.Count == 0)
      {
        trees = FindTreesForRecord(record, doNotChangeMediaBarTab, !ignoreFocus);
        if (trees.Count == 0)
          return;
      }
      
      // Keeps only the first candidate, which is the last-focused tree when FindTreesForRecord
      // found one.
      if (!ignoreFocus && trees.Count > 0)
        trees.RemoveRange(1, trees.Count - 1);

      foreach (var tree in trees)
        tree.IsOpened = true;

      if (!doNotExpand && treeAncestor != null)
      {
        await Task.Delay(100);

        foreach (var tree in trees)
        {
          // When the ancestor cannot be reached in a tree, ExpandToRecord gives null and that tree
          // is left unexpanded.
          var node = await tree.TreeRoot.ExpandToRecord(treeAncestor);
          if (node != null)
            node.IsExpanded = true;
        }
      }

      await Task.Delay(100);
      foreach (var tree in trees)
        await tree.SelectRecord(record, bringToTop, doNotExpand);
    }

    protected override void OnViewAppeared()
    {
      base.OnViewAppeared();
      if (ActiveContent == null)
        ActiveContent = CurrentMediaTab;
      // These subscriptions are paired with the removals in OnViewDisappeared, so showing the view
      // again does not attach the handlers twice.
      foreach (var t in MediaTabs)
      {
        t.SelectionChanged += HandleMediaTreeRecordSelected;
        t.Activated += HandleMediaTreeActivated;
      }
    }

    protected override void OnViewDisappeared()
    {
      foreach (var t in MediaTabs)
      {
        t.SelectionChanged -= HandleMediaTreeRecordSelected;
        t.Activated -= HandleMediaTreeActivated;
      }

      base.OnViewDisappeared();
    }

    void OnRecordSelected()
    {
      // Falls back to the first opened tab when the active tree is missing or closed, for example
      // after a sidebar holding focus was closed.
      var activeTree = ActiveContent;
      if (activeTree == null || !activeTree.IsOpened)
        activeTree = CurrentMediaTab;
      if (activeTree == null)
        return;

      var selection = activeTree.SelectedItems;
      // An unchanged selection sends no message, which stops repeats when the throttled call fires
      // with nothing new.
      if (selection.IsSequenceEquivalent(_previousSelection))
        return;

      _previousSelection = selection;
      // Tells receivers whether keyboard focus is in a media tree or in the bar itself.
      bool focusedOnTree = NavigationService.HotkeyFocusedViewModel is MediaTrees.IMediaTreeViewModel || NavigationService.HotkeyFocusedViewModel is IMediaBarViewModel;
      var msg = new RecordSelectionChangedMessage(selection, focusedOnTree);
      OblaRoContext.AppMessenger.Send(msg);
    }

    /// <summary>
    /// Maps the record's type to its tab, plus the sidebars of the same kind for scripts,
    /// designations, timelines and notebooks. A Notebook counts only if it is a container or
    /// native. Null or unmatched records give an empty list.
    /// </summary>
    List<MediaTrees.IMediaTreeViewModel> FindTreesForRecord(IRecord record, bool onlyIfOpen, bool onlyIfMostRecentlyFocused)
    {
      var result = new List<MediaTrees.IMediaTreeViewModel>();

      if (record == null)
        return result;

      switch (record)
      {
        case Document:
        case Page:
        case Treatment:
          result.Add(DocumentsTabModel);
          break;

        case Audiovisual:
        case AudiovisualSegment:
        case Clip:
          result.Add(AudiovisualsTabModel);
          break;

        case Deposition:
          result.Add(TranscriptsTabModel);
          break;
        
        case MediaScript:
        case MediaScene:
          result.Add(MediaScriptsTabModel);
          result.AddRange(Sidebars.OfType<MediaTrees.IMediaScriptsSidebarViewModel>());
          break;
                  
        case DesignationScript:
        case DesignationScene:
        case Link:
          result.Add(DesignationsTabModel);
          result.AddRange(Sidebars.OfType<MediaTrees.IDesignationsSidebarViewModel>());
          break;
                  
        case TimelineScript:
        case TimelineScene:
          result.Add(TimelineScriptsTabModel);
          result.AddRange(Sidebars.OfType<MediaTrees.ITimelineScriptsSidebarViewModel>());
          break;
                  
        case Notebook nb:
          if (nb.IsContainer || nb.IsNative)
          {
            result.Add(NotebooksTabModel);
            result.AddRange(Sidebars.OfType<MediaTrees.INotebooksSidebarViewModel>());
          }
          break;  

        default:
          break;
      }

      MediaTrees.IMediaTreeViewModel newFocusedTree = null;

      // Drops closed trees when the caller must not switch tabs.
      if (onlyIfOpen)
        result.RemoveAll(c => !c.IsOpened);

      // Asks the navigation service for the last-focused tree, but only among the candidates. On
      // success the list shrinks to that one tree; otherwise the list is left as it was.
      if (onlyIfMostRecentlyFocused && NavigationService.TryGetLastFocused(out newFocusedTree, result.Contains))
      {
        result.Clear();
        result.Add(newFocusedTree);
      }
      
      return result;
    }

    void HandleSidebarsItemsChanged(object sender, CollectionChangeEventArgs<MediaTrees.IMediaSidebarViewModel> e)
    {
      // Unhooks removed sidebars so they stop driving selection, and moves ActiveContent back to
      // the current tab if a removed sidebar held it.
      foreach (var removedSidebar in e.Removed)
      {
        if (ActiveContent == removedSidebar)
          ActiveContent = CurrentMediaTab;
        removedSidebar.Activated -= HandleMediaTreeActivated;
        removedSidebar.SelectionChanged -= HandleMediaTreeRecordSelected;
      }
      if (e.Added.Count > 0)
      {
        // The newest sidebar becomes the active tree. When several are added at once, the last one
        // in the batch wins.
        ActiveContent = e.Added[e.Added.Count - 1];
        foreach (var addedSidebar in e.Added)
        {
          addedSidebar.Activated += HandleMediaTreeActivated;
          addedSidebar.SelectionChanged += HandleMediaTreeRecordSelected;
        }
      }
    }

    void HandleMediaTreeActivated(object sender, EventArgs e)
    {
      ActiveContent = (MediaTrees.IMediaTreeViewModel)sender;
    }

    /// <summary>
    /// Compares the sender's selection with the last broadcast one. For example, old {A,B} and new
    /// {B,C} give diff {C}, so a broadcast is scheduled through the throttled notifier with 250.
    /// Old {A,B} and new {B} give an empty diff, so nothing is sent and _previousSelection is
    /// cleared; the next change then counts as new.
    /// </summary>
    void HandleMediaTreeRecordSelected(object sender, EventArgs e)
    {
      try
      {
        if (sender is MediaTrees.IMediaTreeViewModel tree && tree.IsOpened)
        {
          var oldSelection = _previousSelection ?? ReadOnlyArray<ICaseRecord>.Empty;
          var newSelection = tree.SelectedItems ?? ReadOnlyArray<ICaseRecord>.Empty;
          var diff = newSelection.Except(oldSelection).ToReadOnly();

          if (diff.Count > 0)
            Notifier.InvokeThrottled(OnRecordSelected, 250);
          else
            _previousSelection = ReadOnlyArray<ICaseRecord>.Empty;
        }
      }
      catch (Exception ex)
      {
        // Errors are logged under the tree-load aspect and not rethrown, so one failing tree does
        // not break the event chain.
        Log.Handle(ex, LogAspect.MediaTree_Load);
      }
    }

    Task HandleShowInMediaBarMessage(object a, ShowInMediaBarMessage msg, CancellationToken token)
    {
      // Passes every field of the message straight through, so the message's flags mean the same
      // as SelectRecord's parameters.
      return SelectRecord(msg.Record, msg.Ancestor, msg.BringToTop, msg.DoNotChangeTab, msg.DoNotExpand, msg.IgnoreFocus);
    }
  }
}
