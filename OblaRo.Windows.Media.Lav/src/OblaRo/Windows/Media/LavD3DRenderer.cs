using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace OblaRo.Windows.Media;

/// <summary>
/// Shows the Direct3D surfaces the LAV player's video renderer hands over, through a
/// <see cref="D3DImage"/> that WPF brushes paint. It belongs to the dispatcher that creates it.
/// </summary>
public class LavD3DRenderer : DispatcherObject
{
    public D3DImage D3DImage { get; } = new D3DImage();

    /// <summary>
    /// While false, new surfaces and frames are not shown.
    /// </summary>
    public bool IsRenderingEnabled { get; set; }

    public bool HasVideo { get; set; }

    /// <summary>
    /// Shows a new Direct3D 9 surface; zero takes the picture away.
    /// </summary>
    public void SetBackBuffer(nint pSurface)
    {
        VerifyAccess();
        if (!IsRenderingEnabled && pSurface != IntPtr.Zero)
            return;

        D3DImage.Lock();
        try
        {
            D3DImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, pSurface);
        }
        finally
        {
            D3DImage.Unlock();
        }
    }

    /// <summary>
    /// Marks the whole picture changed, so the frame the renderer just drew into the surface shows.
    /// </summary>
    public void InvalidateVideoImage()
    {
        VerifyAccess();
        if (!IsRenderingEnabled || !D3DImage.IsFrontBufferAvailable)
            return;

        var width = D3DImage.PixelWidth;
        var height = D3DImage.PixelHeight;
        if (width == 0 || height == 0)
            return;

        D3DImage.Lock();
        try
        {
            D3DImage.AddDirtyRect(new Int32Rect(0, 0, width, height));
        }
        finally
        {
            D3DImage.Unlock();
        }
    }
}
