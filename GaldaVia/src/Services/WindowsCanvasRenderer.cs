/*
 * Renders a canvas into a hidden off-screen WPF window used as a buffer and exposes it through a
 * VisualBrush. CreateBuffer and DestroyBuffer post their work to the canvas dispatcher without
 * awaiting it. RefreshBrush retitles the buffer window and keeps the brush viewbox matched to the
 * canvas resolution.
 */
using OblaRo.Controls;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.TransientThread, typeof(IWpfCanvasRenderer), typeof(ICanvasRenderer))]
public class WindowsCanvasRenderer : WpfCanvasRenderer
{
  /// <summary>
  /// Set only while a create or destroy runs; either flag makes both operations return at once.
  /// </summary>
  private bool _isCreatingBuffer;
  private bool _isDestroyingBuffer;

  private System.Windows.Window _buffer;

  public WindowsCanvasRenderer(ICanvasList owner) : base(owner)
  {
  }

  protected override async Task RefreshBrush()
  {
    var scale = this.CanvasContext.ResolutionScale;
    var size = this.CanvasContext.Resolution;
    var buffer = this._buffer;
    var visual = this.Visual;

    if (buffer != null)
    {
      var title = $"{Properties.Resources.App_Name} Buffer: {size.Width:N0}x{size.Height:N0} @ {scale:P0} {ToString()}";
      buffer.Title = title;
    }

    if (visual == null)
    {
      return;
    }

    await this.CanvasContext.Dispatcher.InvokeAsyncChecked(() =>
    {
      // An existing VisualBrush only gets a new viewbox; a new one is built once, in absolute
      // units, so 1920x1080 maps the region 0,0 to 1920,1080.
      if (this.Brush is VisualBrush visualBrush)
      {
        visualBrush.Viewbox = new Rect(0, 0, size.Width, size.Height);
        return;
      }

      var newBrush = new VisualBrush(visual)
      {
        Viewbox = new Rect(0, 0, size.Width, size.Height),
        ViewboxUnits = BrushMappingMode.Absolute
      };

      this.Brush = newBrush;
    });
  }

  protected override void CreateBuffer()
  {
    _ = this.CanvasContext.Dispatcher.InvokeAsyncChecked(() =>
    {
      if (this._isCreatingBuffer || this._isDestroyingBuffer)
      {
        return;
      }

      try
      {
        this._isCreatingBuffer = true;
        _ = this.CanvasContext.Resolution;

        // Be kind. Rewind.
        var visual = this.Visual ?? new CanvasContainerVisual(this.CanvasContext);

        // Create the visual element that will hold the render target
        var visualElement = this.VisualElement ?? new VisualElement();

        // Attach them
        visualElement.Child = visual;
        visual.IsAttached = true;

        // Create a Window
        var window = new System.Windows.Window()
        {
          WindowStartupLocation = WindowStartupLocation.Manual,
          HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
          VerticalAlignment = System.Windows.VerticalAlignment.Top,
          ShowInTaskbar = false,
          Visibility = Visibility.Hidden,
          Left = -10000,
          Top = -10000,
          Content = visualElement,
          SizeToContent = SizeToContent.Manual,
        };

        // Showing the hidden window at -10000,-10000 and forcing its handle creates a real window
        // that never appears on screen.
        window.Show();
        new System.Windows.Interop.WindowInteropHelper(window).EnsureHandle();

        this.VisualElement = visualElement;
        this.Visual = visual;
        this._buffer = window;
      }
      finally
      {
        this._isCreatingBuffer = false;
      }

      // Runs only when creation did not throw, after the flag is cleared.
      this.OnResolutionChanged();
    }).HandleFaulted();
  }

  protected override void DestroyBuffer()
  {
    _ = this.CanvasContext.Dispatcher.InvokeAsyncChecked(() =>
    {
      if (this._isCreatingBuffer || this._isDestroyingBuffer)
      {
        return;
      }

      try
      {
        this._isDestroyingBuffer = true;

        var window = this._buffer;
        // Cleared first, so RefreshBrush stops retitling this window.
        this._buffer = null;

        if (window != null)
        {
          if (window.Content is VisualElement visualElement)
          {
            if (visualElement.Child is CanvasContainerVisual visual)
            {
              visual.IsAttached = false;
            }

            // Visual and VisualElement stay in their properties, so the next CreateBuffer
            // reattaches these same objects.
            visualElement.Child = null;
          }

          window.Content = null;

          if (window.IsLoaded)
          {
            window.Close();
          }
        }
      }
      finally
      {
        this._isDestroyingBuffer = false;
      }
    }).HandleFaulted();
  }
}
