/*
 * Defines the main window. On classic WPF it starts off-screen at a small fixed size. Once its
 * content first renders, it refreshes its window controls. On Avalonia XPF for macOS it registers
 * itself with the shared context and moves the canvas renderer's elements into a named grid.
 * Handlers supply minimize, maximize/restore, close and header dragging, and GetWindowBounds
 * converts the normal-state bounds to device pixels.
 */
namespace OblaRo.Views;

using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Infragistics.Windows.DockManager;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using OblaRo.Controls;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Spatial;

[ServiceRegistration]
[MvxWindowPresentation]
public partial class MainView : MainViewBase
{
    public MainView()
    {
        if (Globals.Platform.Runtime.IsMicrosoftWpf)
        {
            // Move window off-screen while it's loading up
            this.WindowStartupLocation = WindowStartupLocation.Manual;
        }

        this.IsAutoScaleEnabled = false;
        this.AutoCorrectFullScreen = true;

        this.InitializeComponent();

        // These values are set after InitializeComponent, so they override any position or size
        // the markup assigns.
        if (Globals.Platform.Runtime.IsMicrosoftWpf)
        {
            // Temporary off-screen size/position while loading
            this.Left = -10000;
            this.Top = -10000;
            this.Width = 300;
            this.Height = 300;
        }
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);

        // This runs after the base handler, once the content has rendered for the first time.
        this.UpdateWindowControls();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        if (Globals.Platform.Runtime.IsAvaloniaXpf)
        {
            if (Globals.Platform.Target.IsMacOs)
            {
                // Register this window with the context and map the canvas elements into it
                WpfOblaRoContext context = WpfOblaRoContext.Instance;
                // The shared instance may be null; registration is then skipped, but canvas
                // elements are still mapped.
                if (context != null)
                {
                    context.MainView = this;
                }

                if (this.TryFindVisualChild<Grid>(g => g.Name == "CanvasRenderContainer", out Grid containerGrid))
                {
                    // ToArray copies the renderer's elements first, so the loop does not enumerate
                    // the live collection while the grid takes children. If no grid named
                    // CanvasRenderContainer exists, nothing is added.
                    foreach (VisualElement element in WpfCanvasRenderer.Elements.ToArray())
                    {
                        containerGrid.Children.Add(element);
                    }
                }
            }
        }
    }

    private void OnMinimizeButtonClick(object sender, RoutedEventArgs e)
    {
        this.WindowState = WindowState.Minimized;
    }

    private void OnMaximizeRestoreButtonClick(object sender, RoutedEventArgs e)
    {
        // A maximized window returns to Normal; a Normal or Minimized one becomes Maximized.
        if (this.WindowState == WindowState.Maximized)
        {
            this.WindowState = WindowState.Normal;
            return;
        }

        this.WindowState = WindowState.Maximized;
    }

    private void OnCloseButtonClick(object sender, RoutedEventArgs e)
    {
        this.Close();
    }

    // Allow window to be dragged around from the header
    private void WindowHeader_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        this.DragMove();
    }

    /// <summary>
    /// This is a window-local rectangle in device-independent units with its origin at 0,0, unlike
    /// GetWindowBounds, which uses screen position and pixels.
    /// </summary>
    public Rect RelativeBoundingRect => new Rect(0, 0, this.ActualWidth, this.ActualHeight);

    /// <summary>
    /// The window's normal (not maximized or minimized) bounds in screen pixels, the units the
    /// context places it in on start; empty while the window is not shown.
    /// </summary>
    public ExtentI GetWindowBounds()
    {
        var target = PresentationSource.FromVisual(this)?.CompositionTarget;
        // Outside the Normal state, Left, Top and the actual size describe the maximized or
        // minimized window, so RestoreBounds supplies the normal bounds instead.
        var bounds = this.WindowState == WindowState.Normal
            ? new Rect(this.Left, this.Top, this.ActualWidth, this.ActualHeight)
            : this.RestoreBounds;
        if (target is null || bounds.IsEmpty)
        {
            return default;
        }

        // TransformToDevice scales device-independent units to pixels. At 150% scaling, Left 100,
        // Top 50 and a size of 800 by 600 give corners (150,75) and (1350,975), which yield 150,
        // 75, 1200, 900. The int casts drop fractions.
        var topLeft = target.TransformToDevice.Transform(bounds.TopLeft);
        var bottomRight = target.TransformToDevice.Transform(bounds.BottomRight);
        return new ExtentI((int)topLeft.X, (int)topLeft.Y, (int)(bottomRight.X - topLeft.X), (int)(bottomRight.Y - topLeft.Y));
    }
}
