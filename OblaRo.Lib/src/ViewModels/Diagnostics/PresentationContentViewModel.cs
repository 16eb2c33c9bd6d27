/*
 * Diagnostics panel that lists every drawing under the presentation viewer and under each display,
 * and keeps its selected row in step with the viewer's selection. While the view is shown, it
 * rebuilds the whole list on any display or descendant change. Picking a row pushes that drawing
 * into the viewer's selection, and a flag stops viewer-side changes from being written back.
 */
using OblaRo.Extensions;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.ViewModels.Diagnostics;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPresentationContentViewModel))]
public class PresentationContentViewModel : DockableViewModelBase, IPresentationContentViewModel
{
    private ContentViewModel? _selectedContent;
    /// <summary>
    /// True only while HandleSelectedItemsChanged assigns SelectedContent, so the setter knows the
    /// change came from the viewer and must not send it back.
    /// </summary>
    private bool              _mirroringViewerSelection;


    /// <summary>
    /// Pairs a drawing with the presentation view model it was found under, exposing that
    /// presentation's platform view.
    /// </summary>
    public class ContentViewModel : ItemViewModel<CanvasDrawing>
    {
        public ContentViewModel(CanvasDrawing item, IPresentationViewModel presentationViewModel)
            : base(item, presentationViewModel.ViewModelContext)
        {
            PresentationModel = presentationViewModel;
        }


        public object                 View              => PresentationModel.PlatformView;
        public IPresentationViewModel PresentationModel { get; }
    }


    public PresentationContentViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        DisplayName = "Presentation Content";

        Content = new ObservableList<ContentViewModel>();

        this.SetViewSynchronizationEnabled(Content, true);
    }


    protected override void OnViewAppeared()
    {
        base.OnViewAppeared();

        // The viewer's descendant handler is hooked here directly; display handlers are hooked
        // through RefreshContent, which treats every current display as added.
        OblaRoContext.Presentation.DisplaysChanged                    += HandleDisplaysChanged;
        OblaRoContext.Presentation.Viewer.Content.DescendantCollectionChanged += HandleDescendentsChanged;
        OblaRoContext.Presentation.Viewer.SelectedContent.ItemsChanged += HandleSelectedItemsChanged;

        RefreshContent(OblaRoContext.Presentation.Displays.ToReadOnly(), ReadOnlyArray<IPresentationViewModel>.Empty);
    }
    protected override void OnViewDisappeared()
    {
        OblaRoContext.Presentation.DisplaysChanged -= HandleDisplaysChanged;
        OblaRoContext.Presentation.Viewer.Content.DescendantCollectionChanged -= HandleDescendentsChanged;
        OblaRoContext.Presentation.Viewer.SelectedContent.ItemsChanged -= HandleSelectedItemsChanged;

        // Passing every display as removed unhooks their descendant handlers before the list is
        // rebuilt.
        RefreshContent(ReadOnlyArray<IPresentationViewModel>.Empty, OblaRoContext.Presentation.Displays.ToReadOnly());

        base.OnViewDisappeared();
    }


    /// <summary>
    /// Unhooks removed displays first, then hooks added ones, and finally rebuilds the list from
    /// the current state rather than from the deltas.
    /// </summary>
    private void RefreshContent(IReadOnlyArray<IPresentationViewModel> added, IReadOnlyArray<IPresentationViewModel> removed)
    {
        foreach (var presentationModel in removed)
        {
            presentationModel.Content.DescendantCollectionChanged -= HandleDescendentsChanged;
        }

        foreach (var presentationModel in added)
        {
            presentationModel.Content.DescendantCollectionChanged += HandleDescendentsChanged;
        }

        RefreshContent();
    }
    private void RefreshContent()
    {
        var content = new List<ContentViewModel>();

        // The viewer comes first and then each display, so rows are grouped by presentation in
        // that order; a new ContentViewModel is made for every drawing on each rebuild.
        foreach (var presentationModel in OblaRoContext.Presentation.Viewer.Yield().Concat<IPresentationViewModel>(OblaRoContext.Presentation.Displays))
        {
            content.AddRange(presentationModel.Content.Descendants.Select(c => new ContentViewModel(c, presentationModel)));
        }

        Content.SetItems(new ReadOnlyArray<ContentViewModel>(content, isReadOnlyCollection: true));
    }
    private void HandleSelectedItemsChanged(object? sender, CollectionChangeEventArgs<CanvasDrawing> e)
    {
        try
        {
            // Only the first selected drawing is mirrored; an empty selection gives null, so no
            // row matches and SelectedContent becomes null.
            var selected = OblaRoContext.Presentation.Viewer.SelectedContent.FirstOrDefault();

            _mirroringViewerSelection = true;
            try
            {
                SelectedContent = Content.FirstOrDefault(c => c.Item == selected);
            }
            finally
            {
                // Reset in finally so a failed assignment cannot leave later user selections
                // blocked from reaching the viewer.
                _mirroringViewerSelection = false;
            }
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.ViewModel_Selection, false);
        }
    }
    private void HandleDisplaysChanged(object? sender, CollectionChangeEventArgs<IPresentationDisplayViewModelBase> e)
    {
        try
        {
            RefreshContent(e.Added.ToReadOnly(), e.Removed.ToReadOnly());
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.ViewModel_Selection, false);
        }
    }
    private void HandleDescendentsChanged(object? sender, CollectionChangeEventArgs<CanvasDrawing> e)
    {
        try
        {
            RefreshContent();
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.ViewModel_Hierarchy, false);
        }
    }


    public ObservableList<ContentViewModel> Content { get; }
    public ContentViewModel?                SelectedContent
    {
        get { return _selectedContent; }
        set
        {
            // Nothing happens when the value equals the current one, which also stops repeated
            // writes to the viewer.
            if (!Notifier.SetProperty(ref _selectedContent, value, out var _, useEqualsComparison: true)) return;

            try
            {
                // A null selection is never pushed to the viewer, and a value mirrored from the
                // viewer is not sent back.
                if (value is not null && !_mirroringViewerSelection)
                {
                    OblaRoContext.Presentation.Viewer.SelectedContent.SetItems(value.Item);
                }
                // This change notification is raised only once the view is ready.
                if (IsViewReady) OnPropertyChanged();
            }
            catch(Exception ex)
            {
                Log.Handle(ex, LogAspect.ViewModel_Selection, false);
            }
        }
    }
}
