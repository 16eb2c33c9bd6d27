/*
 * Diagnostics panel that reports whether any records or drawings are selected and can clear the
 * drawing selection. While its view is shown, it listens to the viewer's selection and raises a
 * change for HasAnySelectedContent on each update, so bindings re-read the count.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using System;

namespace OblaRo.ViewModels.Diagnostics;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ISelectionsViewModel))]
public class SelectionsViewModel : DockableViewModelBase, ISelectionsViewModel
{
    public SelectionsViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        DisplayName = "Selections";
    }


    protected override void OnViewAppeared()
    {
        base.OnViewAppeared();

        OblaRoContext.Presentation.Viewer.SelectedContent.ItemsChanged += HandleSelectedContentChanged;
    }
    protected override void OnViewDisappeared()
    {
        // Unhooks before base teardown, the reverse of the order used in OnViewAppeared.
        OblaRoContext.Presentation.Viewer.SelectedContent.ItemsChanged -= HandleSelectedContentChanged;

        base.OnViewDisappeared();
    }

    public void ClearContentSelection()
    {
        OblaRoContext.Presentation.Viewer.SelectedContent.Clear();
    }

    private void HandleRecordSelectionsChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(HasAnySelectedRecords));
    }
    private void HandleSelectedContentChanged(object? sender, CollectionChangeEventArgs<CanvasDrawing> e)
    {
        OnPropertyChanged(nameof(HasAnySelectedContent));
    }


    /// <summary>
    /// When MediaBar has no active content, the lifted comparison null &gt; 0 is false, so this
    /// reads false.
    /// </summary>
    public bool HasAnySelectedRecords => OblaRoContext.MediaBar.ActiveContent?.SelectedItems.Count > 0;
    public bool HasAnySelectedContent => OblaRoContext.Presentation.Viewer.SelectedContent.Count > 0;
}
