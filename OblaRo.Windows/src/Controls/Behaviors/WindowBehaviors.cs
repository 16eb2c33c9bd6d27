/*
 * Locks one dimension of the attached window to its current size and leaves the other free,
 * according to ResizeConstraint. Nothing is applied until the window first raises ContentRendered.
 * At that point the window's own minimum and maximum width and height are saved, once. Every later
 * application, from ContentRendered or from a change of ResizeConstraint, pins the locked
 * dimension by setting its minimum and maximum to the actual size. It restores the saved limits
 * for the free dimension.
 */
using System;
using System.Windows;
using Microsoft.Xaml.Behaviors;

namespace OblaRo.Windows.Controls.Behaviors {
  public class WindowBehaviors : Behavior<Window> {
    public static readonly DependencyProperty ResizeConstraintProperty = DependencyProperty.Register(
      nameof(ResizeConstraint), typeof(WindowResizeConstraint), typeof(WindowBehaviors),
      new PropertyMetadata(WindowResizeConstraint.None,
        HandleResizeConstraintChanged));

    private bool _isInitialized;
    /// <summary>
    /// Changes to ResizeConstraint made before the first ContentRendered are ignored, and that
    /// event then applies the current value.
    /// </summary>
    private bool _isRendered;

    /// <summary>
    /// These stay NaN until captured, and they are read only after _isInitialized is set.
    /// </summary>
    private double _originalMaxHeight = double.NaN;
    private double _originalMaxWidth = double.NaN;
    private double _originalMinHeight = double.NaN;
    private double _originalMinWidth = double.NaN;

    public WindowResizeConstraint ResizeConstraint {
      get => (WindowResizeConstraint) GetValue(ResizeConstraintProperty);
      set => SetValue(ResizeConstraintProperty , value);
    }

    protected override void OnAttached() {
      base.OnAttached();

      AssociatedObject.ContentRendered += AssociatedObject_ContentRendered;

      ApplyResizeConstraints();
    }

    private void AssociatedObject_ContentRendered ( object sender , EventArgs e ) {
      _isRendered = true;

      ApplyResizeConstraints();
    }

    private void ApplyResizeConstraints() {
      if (!_isRendered) return;

      // Make sure we only cache the original min/max the first time
      // around so we don't cache the new min/max.
      if (!_isInitialized) {
        _originalMinWidth = AssociatedObject.MinWidth;
        _originalMaxWidth = AssociatedObject.MaxWidth;
        _originalMinHeight = AssociatedObject.MinHeight;
        _originalMaxHeight = AssociatedObject.MaxHeight;

        _isInitialized = true;
      }

      switch (ResizeConstraint) {
        case WindowResizeConstraint.None:
          AssociatedObject.MinWidth = _originalMinWidth;
          AssociatedObject.MaxWidth = _originalMaxWidth;

          AssociatedObject.MinHeight = _originalMinHeight;
          AssociatedObject.MaxHeight = _originalMaxHeight;

          break;

        case WindowResizeConstraint.VerticalOnly:
          // Width is pinned at the current actual width: a window 800 wide gets MinWidth and
          // MaxWidth of 800. The height gets its saved limits back.
          AssociatedObject.MinWidth = AssociatedObject.ActualWidth;
          AssociatedObject.MaxWidth = AssociatedObject.ActualWidth;

          AssociatedObject.MinHeight = _originalMinHeight;
          AssociatedObject.MaxHeight = _originalMaxHeight;

          break;

        case WindowResizeConstraint.HorizontalOnly:
          AssociatedObject.MinWidth = _originalMinWidth;
          AssociatedObject.MaxWidth = _originalMaxWidth;

          AssociatedObject.MinHeight = AssociatedObject.ActualHeight;
          AssociatedObject.MaxHeight = AssociatedObject.ActualHeight;

          break;

        default:
          // Any value not handled by the cases above throws.
          throw new ArgumentOutOfRangeException();
      }
    }

    protected override void OnDetaching() {
      base.OnDetaching();

      AssociatedObject.ContentRendered -= AssociatedObject_ContentRendered;
    }

    private static void HandleResizeConstraintChanged (DependencyObject d , DependencyPropertyChangedEventArgs e ) {
      // The property is registered with Register on WindowBehaviors, so the callback receives the
      // behavior instance itself.
      var behavior = (WindowBehaviors)d;

      behavior.ApplyResizeConstraints();
    }
  }
}
