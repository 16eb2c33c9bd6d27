using OblaRo.Spatial;
using OblaRo.ViewModels;
using OblaRo.Windows.Controls;

namespace OblaRo.Controls;

public partial class CanvasControl : ViewControl<ICanvasViewModel>
{
    /// <summary>
    /// The area the canvas is drawn in, in the control's own units; false while the control is not
    /// laid out.
    /// </summary>
    public bool TryGetRenderBounds(out Extent bounds)
    {
        if (!IsLoaded || ActualWidth <= 0 || ActualHeight <= 0)
        {
            bounds = default;
            return false;
        }

        bounds = new Extent(0f, 0f, (float)ActualWidth, (float)ActualHeight);
        return true;
    }
}
