/*
 * Base for owned drawing visuals that redraw lazily. InvalidateRender and visibility changes only
 * clear a flag; Render calls OnRender when the flag is clear and then sets it again.
 */
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Threading;
using OblaRo.Spatial;
using System.Windows;
using System.Windows.Media;
using OblaRo.Services;

namespace OblaRo.Controls;

public abstract class OwnedDrawingVisualBase : DrawingVisual, IHasOwner
{
    bool _isRenderValid;
    bool _isVisible = true;

    public OwnedDrawingVisualBase(object owner, ICanvasContext canvasContext)
    {
        Owner = owner;
        CanvasContext = canvasContext;
    }

    public virtual void OnAttached()
    {
    }

    public virtual void OnDetached()
    {
    }

    public void InvalidateRender()
    {
        IsRenderValid = false;
    }

    public void Render()
    {
        if (IsRenderValid)
        {
            return;
        }

        // While the visual is not connected to a PresentationSource, rendering is skipped and
        // IsRenderValid stays false, so a later Render call still draws it.
        var dispatcher = PresentationSource.FromVisual(this);

        if (dispatcher is null)
        {
            return;
        }

        OnRender();
        IsRenderValid = true;
    }

    protected virtual void OnRender()
    {
    }

    protected bool IsRenderValid
    {
        get => _isRenderValid;
        set => PropertyHelper.Set(ref _isRenderValid, value);
    }

    protected ICanvasContext CanvasContext { get; }

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (!PropertyHelper.Set(ref _isVisible, value))
            {
                return;
            }

            InvalidateRender();
        }
    }

    public object Owner { get; }
}
