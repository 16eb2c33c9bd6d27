using System;
using System.Windows.Media.Imaging;

using OblaRo.Spatial;

namespace OblaRo.Graphics;

/// <summary>
/// A renderer that draws into a WPF bitmap.
/// </summary>
public interface IWpfRenderer : IRenderer
{
    new IWriteableBitmapRenderTarget Target { get; }
}

/// <summary>
/// A render target backed by a WPF bitmap, which is replaced when the resolution changes.
/// </summary>
public interface IWriteableBitmapRenderTarget : IRenderTarget
{
    event EventHandler BitmapChanged;

    SizeI Resolution { get; }

    WriteableBitmap? Bitmap { get; }
}
