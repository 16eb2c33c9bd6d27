using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
	/// <summary>
	/// Holds the text drawings of one <see cref="ScrollingTextRange"/>: one row per line, each
	/// with its page:line number (when shown) and its text. The drawings are made up front; the
	/// scrolling text attaches as children only those near the visible window (see
	/// <see cref="GetDrawings"/>).
	/// </summary>
	public class ScrollingTextRangeContainer : DrawingContainer
	{
		private readonly IReadOnlyArray<TextDrawing> _drawings;

		public ScrollingTextRangeContainer(ScrollingTextRange range, TextStyle textStyle, bool includePageLines, Size lineSize, Point origin, float digitWidth, float pageLineSeparatorWidth, float pageLineGapWidth, ICanvasContext canvasContext)
			: this(range, textStyle, includePageLines, lineSize, origin, digitWidth, pageLineSeparatorWidth, pageLineGapWidth, 0f, canvasContext)
		{
		}

		/// <summary>
		/// Lays the lines out from <paramref name="origin"/>, one <paramref name="lineSize"/> high
		/// each. With page lines, the numbers are right-aligned on the separator so that every
		/// row's text starts at the same place; lines without a speaker caption are indented by
		/// <paramref name="speakerOutdent"/>, so captions stand out to the left.
		/// </summary>
		public ScrollingTextRangeContainer(ScrollingTextRange range, TextStyle textStyle, bool includePageLines, Size lineSize, Point origin, float digitWidth, float pageLineSeparatorWidth, float pageLineGapWidth, float speakerOutdent, ICanvasContext canvasContext)
			: base(canvasContext)
		{
			Guard.IsNotNull(range, nameof(range));

			Range = range;
			LineHeight = lineSize.Height;

			var lines = range.Lines;
			var maxPageDigits = lines.Count == 0 ? 1 : lines.Max(l => l.Page.CountDigits());
			var drawings = new List<TextDrawing>();

			for (int i = 0; i < lines.Count; i++)
			{
				var line = lines[i];
				var y = origin.Y + (i * lineSize.Height);
				var textX = origin.X;

				if (includePageLines)
				{
					var pageX = origin.X + ((maxPageDigits - line.Page.CountDigits()) * digitWidth);
					drawings.Add(CreateDrawing(line.PageLine.ToString(), textStyle, pageX, y));

					// Room for the widest page number, the separator and a two-digit line number.
					textX = origin.X + (maxPageDigits * digitWidth) + pageLineSeparatorWidth + (2 * digitWidth) + pageLineGapWidth;
				}

				if (speakerOutdent > 0f && !line.HasSpeakerCaption())
					textX += speakerOutdent;

				drawings.Add(CreateDrawing(line.PrefixedText, textStyle, textX, y));
			}

			_drawings = drawings.AsReadOnlyArray();
			Shape = new Rectangle(new Extent(0, 0, lineSize.Width, lines.Count * lineSize.Height));
		}

		public ScrollingTextRange Range { get; }

		public float LineHeight { get; }

		public new PositionedLayout Layout => (PositionedLayout)base.Layout;

		/// <summary>
		/// The line drawings near <paramref name="bounds"/> (in the coordinates of this
		/// container's parent), together with those attached now, so that the caller can attach
		/// the ones coming into view and detach the ones leaving it.
		/// </summary>
		public IReadOnlyArray<TextDrawing> GetDrawings(Range bounds)
		{
			var top = Layout.Y;

			return _drawings
				.Where(d => d.Parent == this || new Range(top + ((PositionedLayout)d.Layout).Y, top + ((PositionedLayout)d.Layout).Y + LineHeight).Overlaps(bounds))
				.ToReadOnly();
		}

		public override CanvasDrawing CloneEmpty() => new ScrollingTextRangeContainer(Range, new TextStyle(), false, default, default, 0f, 0f, 0f, CanvasContext);

		protected override Layout CreateDefaultLayout() => new PositionedLayout();

		private static TextDrawing CreateDrawing(string text, TextStyle style, float x, float y)
		{
			var drawing = new TextDrawing
			{
				Layout = new PositionedLayout { X = x, Y = y }
			};

			style.CopyTo(drawing.Style, true);
			drawing.Text = text;
			return drawing;
		}
	}
}
