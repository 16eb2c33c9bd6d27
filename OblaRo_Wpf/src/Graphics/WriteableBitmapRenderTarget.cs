/*
 * Lets Skia draw straight into a WPF WriteableBitmap. CreateSurface allocates the bitmap and wraps
 * its back buffer, and BeginRender locks the bitmap. EndRender marks only the changed extents
 * dirty and unlocks, so WPF refreshes just those regions.
 */
using OblaRo.Spatial;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;

namespace OblaRo.Graphics;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IRenderTarget))]
public class WriteableBitmapRenderTarget : SkiaRenderTarget, IWriteableBitmapRenderTarget
{
	public override bool BeginRender(SizeI dimensions)
	{
		if (!base.BeginRender(dimensions))
			return false;

		WriteableBitmap? target = Bitmap;
		if (target == null)
			return false;

		// If the lock is not granted within 10 ms, the frame is skipped by returning false rather
		// than blocking.
		if (!target.TryLock(TimeSpan.FromMilliseconds(10).Duration()))
			return false;

		return true;
	}

	public override void EndRender(IEnumerable<ExtentI> dirty)
	{
		base.EndRender(dirty);

		if (Bitmap is { } target)
		{
			foreach (ExtentI extent in dirty)
				target.AddDirtyRect(new(extent.X, extent.Y, extent.Width, extent.Height));

			target.Unlock();
		}
	}

	protected override SKSurface CreateSurface(SKImageInfo info)
	{
		WriteableBitmap bitmap = new(info.Width, info.Height, 96d, 96d, System.Windows.Media.PixelFormats.Pbgra32, null);
		Bitmap = bitmap;
		// Skia writes into the back buffer in place, so the image info must describe the same
		// 32-bit premultiplied layout, and the stride comes from the bitmap.
		return SKSurface.Create(info, bitmap.BackBuffer, bitmap.BackBufferStride);
	}

	public event EventHandler BitmapChanged;

	public SizeI Resolution
	{
		get;
		private set;
	}

	public WriteableBitmap? Bitmap
	{
		get => _bitmap;
		private set
		{
			if (PropertyHelper.IsChanging(_bitmap, value))
			{
				_bitmap = value;
				Resolution = new(value?.PixelWidth ?? 0, value?.PixelHeight ?? 0);
				BitmapChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	private WriteableBitmap? _bitmap;
}
