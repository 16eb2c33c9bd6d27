/*
 * Passes the canvas's render size to the view model as the window's layout changes. Each call
 * reads the canvas bounds and skips the update if there is no view model, the window is hidden, or
 * the bounds are unchanged. It then stores the new bounds so that only a real change sets
 * AvailableSize.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.ViewModels.Diagnostics;
using OblaRo.Views.Presentation;

namespace OblaRo.Views.Diagnostics;

/// <summary>
/// Implements the floating presentation display window.
/// </summary>
[ServiceRegistration]
public partial class FloatingPresentationDisplayView : WindowViewBase<IFloatingPresentationDisplayViewModel>
{
  #region Constructors

  /// <summary>
  /// Initializes a new instance of the <see cref="FloatingPresentationDisplayView"/> class.
  /// </summary>
  public FloatingPresentationDisplayView()
  {
    InitializeComponent();
  }

  #endregion

  #region Private Routines

  private void HandleLayoutUpdated(object sender, EventArgs e)
  {
    if (ViewModel is not {} viewModel || !IsVisible)
      return;

    // A change within a tolerance of 1 counts as no change, so small layout jitter doesn't reset
    // AvailableSize.
    if (!CanvasControl.TryGetRenderBounds(out var renderBounds) || renderBounds.IsEquivalent(m_PreviousRenderBounds, Tolerance.Offset(1f)))
      return;

    m_PreviousRenderBounds = renderBounds;

    viewModel.AvailableSize = renderBounds.Size;
  }

  #endregion

  #region Fields

  private Extent m_PreviousRenderBounds;

  #endregion
}
