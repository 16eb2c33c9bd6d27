/*
 * Builds exhibit stickers from their settings and places them on a page. CreateSticker makes a
 * rounded rectangle scaled by the settings, then applies those settings. SetPosition later moves
 * that rectangle to a page anchor plus an offset, keeping its size.
 */
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Settings;
using OblaRo.Spatial;
using System;

namespace OblaRo.Services
{
	public static class ExhibitStickerExtensions
	{
		public static void SetPosition(this ExhibitSticker s, Vector offset, AnchorPoint referencePoint, Extent pageBounds)
		{
			var size = s.Shape.Size;
			var globalOffset = offset;

			// Maps the anchor to a point of the page bounds; for example, MidCenter on a 612 by
			// 792 page gives (306, 396).
			Point relativePoint = referencePoint switch
			{
				AnchorPoint.TopLeft     => pageBounds.TopLeft,
				AnchorPoint.TopCenter   => new Point(pageBounds.Center.X, pageBounds.Top),
				AnchorPoint.TopRight    => pageBounds.TopRight,
				AnchorPoint.MidLeft     => new Point(pageBounds.Left, pageBounds.Center.Y),
				AnchorPoint.MidCenter   => pageBounds.Center,
				AnchorPoint.MidRight    => new Point(pageBounds.Right, pageBounds.Center.Y),
				AnchorPoint.BotLeft     => pageBounds.BottomLeft,
				AnchorPoint.BotCenter   => new Point(pageBounds.Center.X, pageBounds.Bottom),
				AnchorPoint.BotRight    => pageBounds.BottomRight,
				_ => throw new ArgumentOutOfRangeException(nameof(referencePoint))
			};

			// With the MidCenter point (306, 396) and an offset of (10, -20), the sticker extent
			// starts at (316, 376).
			var pos = relativePoint + globalOffset;

			// Only a Rectangle shape is moved; any other shape keeps its points.
			var ext = new Extent(pos.X, pos.Y, size.Width, size.Height);

			//Set
			if (s.Shape is Rectangle r)
				r.SetPoints(ext.ToPoints());
		}

		public static ExhibitSticker CreateSticker(this ExhibitStickerSettings settings, ITextMetricsProvider tp)
		{
			// Width and height scale independently; for example, a 200 by 100 size with scale
			// (1.5, 2) gives 300 by 200.
			var width = settings.Size.Width * settings.Scale.X;
			var height = settings.Size.Height * settings.Scale.Y;

			// The starting location of (-1, -1) does not last, since SetPosition replaces the
			// rectangle's points.
			var s = new ExhibitSticker(new Rectangle(new Extent(-1, -1, width, height))
			{
				CornerRadius = settings.RoundedCornerRadius * settings.Scale.LargestDimension
			});

			s.Layout = new PositionedLayout();
			s.Style.Stroke = new Stroke() { Brush = Brushes.SolidBlack, Thickness = settings.StrokeThickness * settings.Scale.LargestDimension };

			s.UpdateSettings(settings, settings.Scale.LargestDimension, tp);

			return s;
		}
	}
}
