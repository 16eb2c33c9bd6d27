/*
 * Rectangular annotation that holds a stack of text labels built from label fields and lays them
 * out vertically inside its shape. FillLabels turns each field into one or more text drawings,
 * replaces the children with them and lays them out. Canvas binding, bounds changes and style
 * changes re-run the layout through UpdateLabels, which needs a canvas context for text metrics.
 * UpdateSettings copies the settings, scales the corner radius and stroke, and re-lays out the
 * labels while notifications are suspended.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.Drawing.Annotations;

public class ExhibitSticker : RectangleAnnotationBase<ExhibitSticker, ExhibitStickerStyle>
{
	public ExhibitSticker() : this(new Rectangle())
	{ }

	public ExhibitSticker(Shape shape) : base(shape)
	{ }


	protected override void BindCanvas(Canvas canvas)
	{
		base.BindCanvas(canvas);

		UpdateLabels();
	}

	protected override void OnBoundsChanged()
	{
		base.OnBoundsChanged();

		UpdateLabels();
	}

	protected override void OnChildCollectionChanged(ICollectionChanges<CanvasDrawing> changes, IReadOnlyArray<CanvasDrawing> items)
	{
		base.OnChildCollectionChanged(changes, items);
	}


	public void UpdateSettings(ExhibitStickerSettings settings, float scale, ITextMetricsProvider tp)
	{
		// Notifications are suspended so the copy, radius, stroke and relayout steps are applied
		// as one batch. Labels are re-positioned only when a style exists.
		using (BeginNotifySuspensionScope(true))
		{
			settings.CopyTo(this, true);

			var style = Style;
			if (style != null)
			{
				// ugly.
				if (Shape is Rectangle r)
				{
					// Only a Rectangle shape gets a corner radius, scaled like the stroke
					// thickness; other shapes are left unchanged.
					r.CornerRadius = settings.RoundedCornerRadius * scale;
				}

				var stroke = style.Stroke;
				if (stroke != null)
				{
					stroke.Thickness = settings.StrokeThickness * scale;
				}

				UpdateLabelPositions(tp);
			}
		}
	}

	public void UpdateLabels()
	{
		var context = CanvasContext;
		// Without a canvas context there is no media provider to measure text with; BindCanvas
		// calls this again once a canvas is bound.
		if (context == null)
			return;

		UpdateLabelPositions(context.MediaProvider);
	}

	/// <summary>
	/// index only affects IncrementedNumber fields. Each field gives one text drawing, except
	/// custom text, which gives one drawing per line.
	/// </summary>
	public void FillLabels(int index, Document doc, string caseName, float scale, IReadOnlyList<ExhibitLabelField> fields, ITextMetricsProvider textMetricsProvider)
	{
		int stickerIndex = index;

		var drawings = new List<TextDrawing>();
		foreach (var f in fields)
		{
			var td = GenerateTextDrawingForField(f, scale);
			drawings.Add(td);
			switch (f.Content)
			{
				case ExhibitLabelContent.Blank:
					td.Text = "";
					break;

				case ExhibitLabelContent.CustomText:
					// Splitting with StringSplitOptions.None keeps empty lines, so they still get
					// their own rows. The extra drawings share field f, so the layout treats them
					// as one label group.
					var words = f.CustomText.Split(new[] { Str.Nl }, StringSplitOptions.None);
					td.Text = words[0];

					foreach (var w in words.Skip(1))
					{
						var nonInitialTd = GenerateTextDrawingForField(f, scale);
						nonInitialTd.Text = w;
						drawings.Add(nonInitialTd);
					}
					break;

				case ExhibitLabelContent.ExhibitNumber:
					var id = doc?.Id ?? string.Empty;
					var name = doc?.Name ?? string.Empty;
					// The Bates number comes only from the first child; a missing document, child
					// list or child gives an empty string.
					var bates = doc?.Children?.FirstOrDefault()?.BatesNumber ?? string.Empty;
					var pre = f.PrependValue ?? string.Empty;
					var app = f.AppendValue ?? string.Empty;

					// for previewing purposes.
					if (doc == null)
					{
						// These placeholders replace the empty strings computed above.
						id = "ID";
						name = "Name";
						bates = "Bates";
					}

					switch (f.ExhibitNumberContent)
					{
						case ExhibitNumberContent.MediaId:
							td.Text = $"{pre}{id}{app}";
							break;
						case ExhibitNumberContent.Name:
							td.Text = $"{pre}{name}{app}";
							break;
						case ExhibitNumberContent.BatesNumber:
							td.Text = $"{pre}{bates}{app}";
							break;
						case ExhibitNumberContent.IncrementedNumber:
							var start = f.IncrementStart ?? string.Empty;
							// An empty or non-numeric start parses to 0. The start's length sets
							// the zero padding: start "007" with stickerIndex 5 gives 12,
							// formatted D3 as "012". An empty start gives D0, which adds no
							// padding.
							int.TryParse(start, out var startNumber);
							var cur = startNumber + stickerIndex;
							var curStr = cur.ToString($"D{start.Length}");
							td.Text = $"{pre}{curStr}{app}";
							break;
					}
					break;

				case ExhibitLabelContent.CaseName:
					td.Text = caseName ?? string.Empty;
					break;
			}
		}

		// Replaces all existing children, including labels from an earlier fill, before they are
		// measured.
		Children.SetItems(drawings.ToReadOnly());

		UpdateLabelPositions(textMetricsProvider);
	}

	/// <summary>
	/// Runs in two passes: the first measures each text drawing and adds up the heights, the second
	/// places the drawings top to bottom, each centered horizontally. Drawings of the same field
	/// form a group; padding goes between groups, not between lines of one group.
	/// </summary>
	public void UpdateLabelPositions(ITextMetricsProvider tp)
	{
		float borderSize = Style.Stroke?.Thickness ?? 0;

		var extent = Shape.Bounds;
		// The area is inset by half the stroke on each side: X 10, width 100 and stroke 4 give
		// left 12 and width 96.
		float justifiedLeft = extent.X + borderSize / 2;
		float labelVerticalTop = extent.Y + borderSize / 2;

		float justifiedWidth = extent.Width - borderSize;
		float labelVerticalHeight = extent.Height - borderSize;

		var children = Children.ReadOnly;
		// Both passes walk this grouping in the same order with the same counter ind, which keeps
		// measures and bounds aligned with the drawing they belong to.
		var labelLookup = children.OfType<ExhibitStickerTextDrawing>().GroupBy(c => c.Field).ToReadOnlyDictionary();
		var uniqueLabelCount = labelLookup.Keys.Count();

		var measures = new Size[children.Count];
		var bounds = new float[children.Count];

		float totalHeight = 0;

		// compute individual extents, and return total height
		int ind = -1;
		foreach (var map in labelLookup)
		{
			foreach (var drawing in map.Value)
			{
				ind++;
				if (drawing.Layout is PositionedLayout && drawing is { } td)
				{
					var str = td.Text;

					if (string.IsNullOrEmpty(str))
						str = " ";

					var measureString = str;
					// Row height is taken from measureString, not from the text, so blank or
					// lowercase text still gets the height of a capital X.
					if (string.IsNullOrWhiteSpace(str) || str.IsLowercase())
						measureString = "X";

					// In a group of several lines, every line except the last is measured with
					// ascenders and descenders, giving full line spacing.
					if (map.Value.Count > 1 && td != map.Value[map.Value.Count - 1])
					{
						// string with ascender and descender.
						measureString = "Xygjpqy";
					}

					var full = tp.GetTextMetrics(str, td.Style.Format);
					var light = measureString == str ? full : tp.GetTextMetrics(measureString, td.Style.Format); ;

					// The width comes from the real text so centering is exact; the height comes
					// from the measured string.
					var measure = new Size(full.NaturalGlyphBounds.Width, light.NaturalGlyphBounds.Height);

					// set its shape.
					td.Shape.FitWithinBounds(full.Bounds);

					// it will still be centered within its bounds but the bounds will match its actual height.
					var lightOffset = -light.NaturalGlyphBounds.Top;
					// The offset is minus the measured glyph top, so the glyphs start at the row's
					// top edge.
					measures[ind] = measure;
					bounds[ind] = lightOffset;
					totalHeight += measure.Height;
				}
			}
		}

		// compute justified vertical padding
		float extraLabelHeight = 0;
		float justifiedVerticalPadding = 0;

		// Example: height 100, text 70 and 2 groups give a padding of 30/3 = 10 above, between and
		// below the groups. Text 110 with 2 groups gives -10/1 = -10, so the groups overlap by 10.
		float availableHeight = labelVerticalHeight - totalHeight;
		if (availableHeight <= 0)
		{
			// shrink as necessary
			justifiedVerticalPadding = availableHeight / (uniqueLabelCount - 1);
		}
		else
		{
			// spread them as much as possible
			justifiedVerticalPadding = availableHeight / (uniqueLabelCount + 1);
			// Only when there is room is the first row pushed down; when shrinking, the first
			// group stays at the top.
			extraLabelHeight = justifiedVerticalPadding;
		}

		// add offset for focus by anchoring
		labelVerticalTop += extraLabelHeight;

		// position
		ind = -1;
		foreach (var map in labelLookup)
		{
			foreach (var drawing in map.Value)
			{
				ind++;
				if (drawing.Layout is PositionedLayout pl && drawing is { } td)
				{
					var measure = measures[ind];

					// Centers the line within the inset width.
					pl.X = justifiedLeft + (justifiedWidth - measure.Width) / 2;
					pl.Y = labelVerticalTop + bounds[ind];

					// move to next row
					labelVerticalTop += measure.Height;
				}
			}

			// move to next row
			labelVerticalTop += justifiedVerticalPadding;
		}
	}

	/// <summary>
	/// Each drawing uses the field's font scaled by scale, is filled black, and gets a
	/// PositionedLayout, which the layout passes require.
	/// </summary>
	private ExhibitStickerTextDrawing GenerateTextDrawingForField(ExhibitLabelField f, float scale) => new(f)
	{
		Style =
		{
			Format =
			{
				FontSize = f.TextStyle.Format.FontSize * scale,
				FontFamily = f.TextStyle.Format.FontFamily,
				Weight = f.TextStyle.Format.Weight,
				IsItalic = f.TextStyle.Format.IsItalic,
				IsUnderlined = f.TextStyle.Format.IsUnderlined,
			},
			Fill = new SolidColorBrush("#000000"),
		},
		Layout = new PositionedLayout(),
	};

	protected override void OnShapeChanging()
	{
		Mask = Shape;

		base.OnShapeChanging();
	}

	protected override void OnStyleChanged()
	{
		base.OnStyleChanged();

		UpdateLabels();
	}
}
