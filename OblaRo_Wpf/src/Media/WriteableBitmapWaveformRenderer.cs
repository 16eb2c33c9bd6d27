/*
 * Draws a waveform of peaks into a WriteableBitmap, one band of columns per peak, with tops above
 * the vertical midline and bottoms below it. With auto-ranging on, GetAutoRangeScale first picks a
 * gain from the largest few percent of magnitudes. RenderWaveform then locks the bitmap, paints
 * each band and unlocks it. Everything runs synchronously, so the returned task is already
 * complete.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Windows.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Colors = OblaRo.Graphics.Colors;
using OblaRo.Windows.Extensions;

namespace OblaRo.Media;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IWriteableBitmapWaveformRenderer), typeof(IWaveformRenderer))]
public class WriteableBitmapWaveformRenderer : ServiceBase, IWriteableBitmapWaveformRenderer
{
	public WriteableBitmapWaveformRenderer(Lazy<IOblaRoContext> oblaRoContext)
		: base(oblaRoContext)
	{
		
	}

	public Task RenderWaveform(IReadOnlyArray<PeakInfo> peaks, WriteableBitmap target, WaveformInfo info, CancellationToken token = default)
	{
		// Nothing is drawn when there are no peaks, the token is already cancelled, the start lies
		// past the right edge, or the lock is not granted within 10 ms.
		if (!peaks.Any() || token.IsCancellationRequested)
			return Task.CompletedTask;

		float autoRangeScale = 1;
		if (info.AutoRanging)
		{
			autoRangeScale = GetAutoRangeScale(peaks, info.Settings, token);
		}

		WaveformSettings settings = info.Settings;

		int peakWidth = Math.Max(1, (int)settings.PeakWidth);
		float peakWidthAndGap = settings.PeakWidth + settings.PeakGap;

		int															 x1 = info.XPosition;

		SizeI resolution = new ((int)target.Width, (int)target.Height);

		if (x1 >= target.Width)
			return Task.CompletedTask;

		if (!target.TryLock(TimeSpan.FromMilliseconds(10).Duration()))
			return Task.CompletedTask;

		int mid = resolution.Height / 2;

		bool fillTop	= settings.TopPeakFill != null;
		bool fillBottom = settings.BottomPeakFill != null;
		
		int topPeakColor	= fillTop ? ToPeakColor(settings.TopPeakFill) : 0;
		int bottomPeakColor = fillBottom ? ToPeakColor(settings.BottomPeakFill) : 0;

		float heightScale = settings.PeakHeightScale;

		float threshold = settings.PeakMagnitudeThreshold;

		target.Clear();

		float x = x1;

		foreach (PeakInfo peak in peaks)
		{
			if (token.IsCancellationRequested)
			{
				target.Unlock();
				return Task.CompletedTask;
			}

			// Example: with autoRangeScale 2 and magnitude 0.5, peakMagnitude is 1.0 and
			// scaleFromMagnitude is 2^1 = 2. Scaled magnitudes below 0.01 are raised to 0.01.
			float peakMagnitude = Math.Max(0.01f, autoRangeScale * peak.Magnitude);

			float scaleFromMagnitude = (float)Math.Pow(autoRangeScale, peakMagnitude);

			// Each peak covers the columns from (int)x up to x + peakWidth. With PeakWidth 2 and
			// PeakGap 1.5, the first peak fills columns 0 and 1, and the second, at x = 3.5, fills
			// columns 3, 4 and 5.
			int x1f = (int)x;
			float x2f = x + peakWidth;
			for (int _x = x1f; _x < x2f; _x++)
			{
				bool isAlreadyFilled = false;
				target.DrawLine(_x, 0, _x, resolution.Height, 0);

				if (fillTop && peak.Max >= threshold)
				{
					int topHeight = Math.Max(1, (mid * peak.Max * heightScale * scaleFromMagnitude).ToInt32());
					if (topHeight > 0)
					{
						target.DrawLine(_x, mid - topHeight, _x, mid, topPeakColor);
						isAlreadyFilled = true;
					}
				}

				if (fillBottom && peak.Min <= -threshold)
				{
					int bottomHeight = (mid * peak.Min * heightScale * scaleFromMagnitude).ToInt32();
					if (bottomHeight < 0)
					{
						target.DrawLine(_x, mid, _x, mid - bottomHeight, bottomPeakColor);
						isAlreadyFilled = true;
					}
				}

				// Columns where no peak was drawn still get a one-pixel line just above the
				// midline. The 0x66ffffff mask keeps the color and reduces an opaque alpha of 0xff
				// to 0x66.
				if (fillTop && !isAlreadyFilled)
				{
					target.DrawLine(_x, mid - 1, _x, mid, topPeakColor & 0x66ffffff);
				}
			}

			x += peakWidthAndGap;
		}

		Int32Rect rect = new(0, 0, (int)target.Width, (int)target.Height);
		target.AddDirtyRect(rect);
		target.Unlock();

		return Task.CompletedTask;
	}

	/// <summary>
	/// Keeps valueCache sorted ascending and trimmed to the `highest` largest magnitudes, then uses
	/// its smallest entry as the reference level. Example: 400 peaks give highest = 10, so the
	/// tenth-largest magnitude is used. With that at 0.5, the scale is min(AutoRangeMaxScale, 2).
	/// </summary>
	private float GetAutoRangeScale(IReadOnlyArray<PeakInfo> peaks, WaveformSettings settings, CancellationToken token)
	{
		float peakScale = settings.AutoRangeMaxScale;

		// The float.MinValue seed keeps the list from ever being empty. It is the first entry
		// trimmed away once more than `highest` values are held.
		List<float> valueCache = new(2) { float.MinValue };

		float ratio = 0.025f;
		int highest = Math.Max(1, (int)(peaks.Count() * ratio));

		foreach (PeakInfo peak in peaks)
		{
			if (token.IsCancellationRequested)
				return 1;

			if (valueCache.Count == 0)
			{
				valueCache.Add(peak.Magnitude);
			}
			else if (valueCache.Count < highest || (valueCache.Count > 0 && peak.Magnitude > valueCache[0]))
			{
				for (int i = 0; i < valueCache.Count; i++)
				{
					if (valueCache[i] > peak.Magnitude)
					{
						valueCache.Insert(i, peak.Magnitude);

						int removeIndex = valueCache.Count - highest;
						if (removeIndex <= 0)
							break;

						valueCache.RemoveRange(0, removeIndex);
						break;
					}

					if (i == (valueCache.Count - 1))
					{
						valueCache.Add(peak.Magnitude);

						int removeIndex = valueCache.Count - highest;
						if (removeIndex > 0)
						{
							valueCache.RemoveRange(0, removeIndex);
						}

						break;
					}
				}
			}
		}

		float peakMag = valueCache.Count > 0 ? valueCache[0] : 0;
		
		float autoRangeScale = Math.Min(peakScale, 1 / Math.Max(0.01f, peakMag));

		Guard.IsNotNanOrInfinity(autoRangeScale);
		return autoRangeScale;
	}

	private int ToPeakColor(Brush brush)
	{
		return brush switch
		{
			SolidColorBrush s       => s.BlendColor.Argb,
			LinearGradientBrush lgb => lgb.BaseColor.Argb,
			null					=> Colors.White.Argb,
			Brush					=> brush.PredominantColor?.Argb ?? Colors.White.Argb
		};
	}
}
