/*
 * Scrubber is a WPF Slider whose Value is a time in seconds. It maps a visible window of time
 * (ViewRange) onto the control's width, draws the active-range highlight, zero line, time ticks
 * and range borders, and tracks a mouse preview position. Minimum and Maximum follow ViewRange's
 * bounds, so every pixel-to-time conversion here depends on HandleViewRangeChanged having run.
 * CurrentTime and Value are kept in step in both directions: the property callback pushes
 * CurrentTime into Value, and OnValueChanged pushes Value back while the left button is held.
 * OnApplyTemplate must run before the thumb, preview marker or overlay are used.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Settings;
using OblaRo.Media;
using Brush = System.Windows.Media.Brush;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Color = System.Windows.Media.Color;
using Canvas = System.Windows.Controls.Canvas;

namespace OblaRo.Controls
{
	public class Scrubber : Slider
	{
		/// <summary>
		/// Each row pairs a tick interval in milliseconds with a milliseconds-per-inch threshold
		/// that is half that interval. Rows run from coarsest to finest, and GetTickIntervalMs
		/// takes the first row whose threshold the current zoom exceeds.
		/// </summary>
		private static readonly double[][] _tickIntervals =
		[
			[ 100 * 60 * 1000.0, 50 * 60 * 1000.0 ],
			[ 50  * 60 * 1000.0, 25 * 60 * 1000.0 ],
			[ 30  * 60 * 1000.0, 15 * 60 * 1000.0 ],
			[ 15  * 60 * 1000.0, 450 * 1000.0 ],
			[ 10  * 60 * 1000.0, 300 * 1000.0 ],
			[ 5   * 60 * 1000.0, 150 * 1000.0 ],
			[ 180 * 1000.0,      90 * 1000.0 ],
			[ 90  * 1000.0,      45 * 1000.0 ],
			[ 60  * 1000.0,      30 * 1000.0 ],
			[ 30  * 1000.0,      15 * 1000.0 ],
			[ 15  * 1000.0,      7500 ],
			[ 10  * 1000.0,      5000 ],
			[ 5   * 1000.0,      2500 ],
			[ 3   * 1000.0,      1500 ],
			[ 2  * 1000.0,       1000 ],
			[ 1  * 1000.0,       500 ],
			[ 500,               250 ],
			[ 250,               125 ],
			[ 100,               50 ],
			[ 50,                25 ],
		];

		/// <summary>
		/// Changing ViewRange re-renders and runs HandleViewRangeChanged, which moves Minimum and
		/// Maximum to the new bounds.
		/// </summary>
		public static readonly DependencyProperty ViewRangeProperty =
			DependencyProperty.Register("ViewRange", typeof(TimeRange), typeof(Scrubber),
				new FrameworkPropertyMetadata(TimeRange.Empty, FrameworkPropertyMetadataOptions.AffectsRender, HandleViewRangeChanged));

		/// <summary>
		/// The default spans from zero to TimeSpan.MaxValue, so nothing is outside the active range
		/// until it is set.
		/// </summary>
		public static readonly DependencyProperty ActiveRangeProperty =
			DependencyProperty.Register("ActiveRange", typeof(TimeRange), typeof(Scrubber),
				new FrameworkPropertyMetadata(new TimeRange(TimeSpan.Zero, TimeSpan.MaxValue), FrameworkPropertyMetadataOptions.AffectsRender));

		public static readonly DependencyProperty TotalRangeProperty =
			DependencyProperty.Register("TotalRange", typeof(TimeRange), typeof(Scrubber),
				new FrameworkPropertyMetadata(new TimeRange(TimeSpan.Zero, TimeSpan.MaxValue), FrameworkPropertyMetadataOptions.AffectsRender));

		/// <summary>
		/// CurrentTime is the playback position; its callback moves the slider Value when the two
		/// differ.
		/// </summary>
		public static readonly DependencyProperty CurrentTimeProperty =
			DependencyProperty.Register("CurrentTime", typeof(TimeSpan), typeof(Scrubber),
				new UIPropertyMetadata(TimeSpan.Zero, HandleCurrentTimeChanged));

		/// <summary>
		/// A null PreviewTime hides the hover marker; HandlePreviewTimeChanged positions the marker
		/// and sets HasPreviewTime.
		/// </summary>
		public static readonly DependencyProperty PreviewTimeProperty =
			DependencyProperty.Register("PreviewTime", typeof(TimeSpan?), typeof(Scrubber),
				new UIPropertyMetadata(null, HandlePreviewTimeChanged));

		public static readonly DependencyProperty HasPreviewTimeProperty =
			DependencyProperty.Register("HasPreviewTime", typeof(bool), typeof(Scrubber),
				new UIPropertyMetadata(false));

		public static readonly DependencyProperty IsPositionConstrainedToActiveRangeProperty =
			DependencyProperty.Register("IsPositionConstrainedToActiveRange", typeof(bool), typeof(Scrubber),
				new UIPropertyMetadata(false));

		public static readonly DependencyProperty RangeBackgroundProperty =
			DependencyProperty.Register("RangeBackground", typeof(Brush), typeof(Scrubber),
				new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

		public static readonly DependencyProperty OutOfRangeForegroundProperty =
			DependencyProperty.Register("OutOfRangeForeground", typeof(Brush), typeof(Scrubber),
				new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

		public static readonly DependencyProperty RangeBorderThicknessProperty =
			DependencyProperty.Register("RangeBorderThickness", typeof(Thickness), typeof(Scrubber),
				new FrameworkPropertyMetadata(new Thickness(), FrameworkPropertyMetadataOptions.AffectsRender));

		public static readonly DependencyProperty RangeBorderBrushProperty =
			DependencyProperty.Register("RangeBorderBrush", typeof(Brush), typeof(Scrubber),
				new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

		public static readonly DependencyProperty WaveformSourceProperty =
			DependencyProperty.Register("WaveformSource", typeof(string), typeof(Scrubber),
				new UIPropertyMetadata(default(PropertyChangedCallback)));

		public static readonly DependencyProperty WaveformEffectProperty =
			DependencyProperty.Register("WaveformEffect", typeof(Effect), typeof(Scrubber),
				new UIPropertyMetadata(default(PropertyChangedCallback)));

		public static readonly DependencyProperty WaveformRendererProperty =
			DependencyProperty.Register("WaveformRenderer", typeof(IWpfWaveformProvider), typeof(Scrubber),
				new UIPropertyMetadata(default(PropertyChangedCallback)));

		/// <summary>
		/// The settings supply the pens for the zero line and the tick marks drawn in OnRender.
		/// </summary>
		public static readonly DependencyProperty WaveformSettingsProperty =
			DependencyProperty.Register("WaveformSettings", typeof(WaveformSettings), typeof(Scrubber),
				new UIPropertyMetadata(default(PropertyChangedCallback)));

		/// <summary>
		/// Filled lazily by the AutoToolTip property from the base Slider's own tooltip.
		/// </summary>
		private ToolTip _autoToolTip;
		/// <summary>
		/// The overlay visual is redrawn on each OnRender, so it sits above the range background
		/// that the control draws itself.
		/// </summary>
		private DrawingVisual m_overlay;
		private Grid m_seekMarker;
		private Thumb m_thumb;

		/// <summary>
		/// Set by any left-button press on the control and cleared on release or when the thumb
		/// loses capture; it gates both the Value-to-CurrentTime push and the resumed thumb drag.
		/// </summary>
		private bool m_isDownOnThumb;
		private bool _isPanning;

		public Scrubber()
		{
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// Handlers are detached from the previous thumb first, so a reapplied template leaves
			// neither a stale thumb nor duplicate subscriptions.
			if (m_thumb != null)
			{
				m_thumb.DragStarted -= HandleThumbDragStarted;
				m_thumb.DragDelta -= HandleThumbDragDelta;
				m_thumb.MouseMove -= HandleThumbMouseMove;
				m_thumb.MouseEnter -= HandleThumbMouseEnter;
				m_thumb.LostMouseCapture -= HandleThumbLostMouseCapture;
			}

			var track = GetTemplateChild("PART_Track") as Track;
			m_thumb = track?.Thumb;

			m_seekMarker = GetTemplateChild("PART_PreviewPosition") as Grid;

			if (m_thumb != null)
			{
				m_thumb.DragDelta += HandleThumbDragDelta;
				m_thumb.DragStarted += HandleThumbDragStarted;
				m_thumb.MouseMove += HandleThumbMouseMove;
				m_thumb.MouseEnter += HandleThumbMouseEnter;
				m_thumb.LostMouseCapture += HandleThumbLostMouseCapture;
			}

			// An existing DrawingVisual child of the overlay element is reused; if there is none,
			// a new one is created and attached.
			var overlayController = GetTemplateChild("PART_Overlay") as VisualElement;
			if (overlayController != null)
			{
				m_overlay = overlayController.Child as DrawingVisual;
				if (m_overlay == null)
				{
					m_overlay = new DrawingVisual();
					overlayController.Child = m_overlay;
				}
			}
		}

		protected override void OnThumbDragStarted(DragStartedEventArgs e)
		{
			base.OnThumbDragStarted(e);
			// The base drag handling has already moved the value, so the tooltip text is refreshed
			// afterwards.
			FormatAutoToolTipContent();
		}

		protected override void OnThumbDragDelta(DragDeltaEventArgs e)
		{
			base.OnThumbDragDelta(e);
			FormatAutoToolTipContent();
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			// Hover preview is suppressed during a thumb drag or panning, so the marker does not
			// fight the thumb.
			if (m_thumb != null && !m_thumb.IsDragging && !_isPanning)
			{
				var x = e.GetPosition(this).X;
				SetPreviewValueFromX(x);
			}
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);
			HasPreviewTime = false;
		}

		protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			m_isDownOnThumb = true;
			base.OnPreviewMouseLeftButtonDown(e);
		}

		protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			m_isDownOnThumb = false;
			base.OnPreviewMouseLeftButtonUp(e);
		}

		protected override void OnValueChanged(double oldValue, double newValue)
		{
			base.OnValueChanged(oldValue, newValue);

			var viewRange = ViewRange;
			var fullRange = TotalRange;
			var activeRange = ActiveRange;

			var constrainedValue = newValue;
			// The new value is clamped first to TotalRange and then, if requested, to ActiveRange.
			// For example, with an active range of 10–20 s, a value of 25 becomes 20.
			constrainedValue = constrainedValue.Constrain(fullRange.Begin.TotalSeconds, fullRange.End.TotalSeconds);
			if (IsPositionConstrainedToActiveRange)
			{
				constrainedValue = constrainedValue.Constrain(activeRange.Begin.TotalSeconds, activeRange.End.TotalSeconds);
			}

			// A difference of more than a millisecond counts as clamped, and a clamped value hides
			// the thumb.
			var wasConstrained = Math.Abs(newValue - constrainedValue) > 0.001;

			var currentTime = TimeSpan.FromSeconds(constrainedValue);
			// The bounds are checked for exact equality, so a time sitting exactly on either edge
			// of the view also counts as not visible.
			var isCurrentTimeVisibleInView = viewRange.Begin != currentTime
													&& viewRange.End != currentTime
													&& viewRange.Contains(currentTime);
			SetThumbVisible(isCurrentTimeVisibleInView && !wasConstrained);

			// Only while the button is down is the clamped time written back to CurrentTime, and
			// Value snapped to it. Value changes made from code therefore leave CurrentTime alone.
			if (isCurrentTimeVisibleInView && m_isDownOnThumb)
			{
				CurrentTime = currentTime;
				Value = constrainedValue;
			}
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);

			var controlWidth = ActualWidth;
			var controlHeight = ActualHeight;
			// A zero-sized control has nothing to map times onto, so drawing stops.
			if (controlWidth <= 0.0 || controlHeight <= 0.0)
			{
				return;
			}

			var activeRange = ActiveRange;
			var viewRange = ViewRange;
			// The highlighted range is the overlap of ActiveRange and ViewRange, converted to
			// pixels. Example: a 0–100 s view, a 20–50 s active range and a width of 500 give x =
			// 100, right = 250 and width = 150.
			var rangeBegin = Math.Max(activeRange.Begin.TotalSeconds, viewRange.Begin.TotalSeconds);
			var rangeEnd = Math.Min(activeRange.End.TotalSeconds, viewRange.End.TotalSeconds);
			var viewDuration = viewRange.Duration.TotalSeconds;
			var rangeX = (rangeBegin - viewRange.Begin.TotalSeconds) / viewDuration * controlWidth;
			var rangeRight = (rangeEnd - viewRange.Begin.TotalSeconds) / viewDuration * controlWidth;
			// When the ranges do not overlap, right falls below x, and the width is held at zero
			// instead of going negative.
			var rangeWidth = Math.Max(0, rangeRight - rangeX);

			var rangeBounds = new Rect(rangeX, 0, rangeWidth, controlHeight);
			var rangeBrush = RangeBackground;
			if (rangeBrush != null)
			{
				drawingContext.DrawRectangle(rangeBrush, null, rangeBounds);
			}

			if (m_overlay == null)
			{
				return;
			}

			// RenderOpen replaces the overlay's previous content. The draw order below sets the
			// stacking: zero line, then ticks, then the out-of-range shading, with the border on
			// top.
			var overlayContext = m_overlay.RenderOpen();
			try
			{
				DrawZeroLine(overlayContext, rangeBounds, out var zeroLineFgThickness, out var zeroLineBgThickness);
				DrawTicks(overlayContext, zeroLineFgThickness, zeroLineBgThickness);
				DrawOutOfRangeForeground(overlayContext, rangeBounds);
				DrawRangeBorder(overlayContext, rangeBounds);
			}
			finally
			{
				// Closing the context commits the drawing even when a draw step throws.
				overlayContext?.Close();
			}
		}

		private void DrawZeroLine(DrawingContext ctx, Rect rangeBounds, out double zeroLineFgThickness, out double zeroLineBgThickness)
		{
			zeroLineFgThickness = 0;
			zeroLineBgThickness = 0;
			// Both thickness outputs stay zero when no zero line is drawn, so DrawTicks then
			// leaves no gap at mid-height.
			if (WaveformSettings?.ShowZeroLine != true)
			{
				return;
			}

			if (WaveformSettings?.ZeroLine?.ToWpfPen() is not { } foreground)
			{
				return;
			}

			// Cloning lets the opacity change without touching the bound RangeBackground; black is
			// used when no background is set.
			var background = RangeBackground?.Clone() ?? new SolidColorBrush(Color.FromRgb(0, 0, 0));
			background.Opacity = 0.15;

			var zeroLineBarBackground = foreground.Clone();
			// The backing pen is 2 units thicker than the line, so a faint band shows one unit on
			// each side of it.
			zeroLineBarBackground.Thickness = foreground.Thickness + 2;
			zeroLineBarBackground.Brush = background;
			zeroLineFgThickness = foreground.Thickness;
			zeroLineBgThickness = zeroLineBarBackground.Thickness;

			// The line runs along the vertical middle, only across the active-in-view bounds.
			var zeroLineBegin = new Point(rangeBounds.Left, rangeBounds.Height / 2);
			var zeroLineEnd = new Point(rangeBounds.Right, rangeBounds.Height / 2);
			ctx.DrawLine(zeroLineBarBackground, zeroLineBegin, zeroLineEnd);
			ctx.DrawLine(foreground, zeroLineBegin, zeroLineEnd);
		}

		private void DrawTicks(DrawingContext ctx, double zeroLineFgThickness, double zeroLineBgThickness)
		{
			if (WaveformSettings?.TickLine?.ToWpfPen() is not { } foreground)
			{
				return;
			}

			var activeRange = ActiveRange;
			var viewRange = ViewRange;
			var controlWidth = ActualWidth;
			var viewDurationSeconds = viewRange.Duration.TotalSeconds;
			var controlHeight = ActualHeight;

			// One clone of the background goes under the tick labels at 0.75 opacity, and the
			// original clone goes behind the tick bars at 0.15.
			var background = RangeBackground?.Clone() ?? new SolidColorBrush(Color.FromRgb(0, 0, 0));
			var tickFmtBackground = background.Clone();
			tickFmtBackground.Opacity = 0.75;
			background.Opacity = 0.15;

			var tickBarBackground = foreground.Clone();
			tickBarBackground.Thickness = foreground.Thickness + 2;
			tickBarBackground.Brush = background;

			var visibleTimeSpan = viewRange.Duration;
			// This converts the zoom to milliseconds per inch, taking WPF's 96 units per inch.
			// Example: a 60 s view on a 960-wide control is 10 inches, so 6000 ms per inch. In the
			// table, 6000 first exceeds the 5000 threshold, so ticks fall every 10,000 ms.
			var unitsPerInch = (visibleTimeSpan.TotalMilliseconds / (controlWidth / 96.0)); /* milliseconds per inch */
			var tickInterval = GetTickIntervalMs(unitsPerInch);

			var text = new TextStyle
			{
				Format = { FontSize = 11f }
			};

			var rangeEnd = activeRange.End.TotalMilliseconds;
			// A frozen brush can be shared by every label drawn in the loop.
			var textForeground = new SolidColorBrush(Color.FromArgb(0xcc, 0xff, 0xff, 0xff));
			textForeground.Freeze();

			// The first tick is the first interval multiple at or after the view start, never
			// below zero. For example, a view starting at 12.3 s with 10 s ticks starts at 20 s.
			// Ticks stop at the end of the active range or the end of the view, whichever comes
			// first.
			for (var t = Math.Max(0.0, Math.Ceiling(viewRange.Begin.TotalMilliseconds / tickInterval) * tickInterval); t < rangeEnd && t <= viewRange.End.TotalMilliseconds; t += tickInterval)
			{
				if (t < viewRange.Begin.TotalMilliseconds || t > viewRange.End.TotalMilliseconds)
				{
					continue;
				}

				// This maps the tick time linearly across the view. Seconds are converted to
				// milliseconds so the units match t.
				var x = ((t - viewRange.Begin.TotalMilliseconds) / (viewDurationSeconds * 1000.0)) * controlWidth;

				var a = new Point(x, 0);
				// Points b and c end the tick just above and just below the zero line, and a_2 and
				// c_2 do the same for its wider backing band. The tick is therefore split around
				// the zero line instead of crossing it.
				var b = new Point(x, (controlHeight - zeroLineFgThickness) / 2);
				var c = new Point(x, (controlHeight + zeroLineFgThickness) / 2);
				var d = new Point(x, controlHeight);

				var a_2 = new Point(x, (controlHeight - zeroLineBgThickness) / 2);
				var c_2 = new Point(x, (controlHeight + zeroLineBgThickness) / 2);

				ctx.DrawLine(tickBarBackground, a, a_2);
				ctx.DrawLine(tickBarBackground, c_2, d);

				ctx.DrawLine(foreground, a, b);
				ctx.DrawLine(foreground, c, d);

				// The label formatter receives the milliseconds-per-inch zoom value, not the tick
				// interval itself.
				var label = FormatTickLabel(TimeSpan.FromMilliseconds(t), unitsPerInch);
				var fontBrush = textForeground;

				var fmtString = text.Format.FormatText(label, fontBrush, 1);
				// Labels sit 2 units right of the tick near the bottom edge, on a rounded box
				// slightly larger than the text.
				var tb = new Point(x + 2, controlHeight - 12);
				var tx = new Rect(tb.X - 1, tb.Y + 2.5, fmtString.Width + 2, (fmtString.Height - 4.5));

				ctx.DrawRoundedRectangle(tickFmtBackground, null, tx, 2, 2);
				ctx.DrawText(fmtString, tb);
			}
		}

		private void DrawOutOfRangeForeground(DrawingContext ctx, Rect rangeBounds)
		{
			var outOfRangeForeground = OutOfRangeForeground;
			if (outOfRangeForeground == null)
			{
				return;
			}

			var controlWidth = ActualWidth;
			// Whatever lies left and right of the range rectangle is shaded. A range filling the
			// whole width produces no shading.
			var leftOutOfRangeWidth = rangeBounds.Left;
			var rightOutOfRangeWidth = controlWidth - rangeBounds.Right;
			var hasLeftOutOfRangeRegion = leftOutOfRangeWidth > 0;
			var hasRightOutOfRangeRegion = rightOutOfRangeWidth > 0;
			var leftOutOfRangeRect = hasLeftOutOfRangeRegion ?
				new Rect(0, 0, leftOutOfRangeWidth, rangeBounds.Height) :
				Rect.Empty;
			var rightOutOfRangeRect = hasRightOutOfRangeRegion ?
				new Rect(rangeBounds.Right, 0, rightOutOfRangeWidth, rangeBounds.Height) :
				Rect.Empty;

			if (hasLeftOutOfRangeRegion)
			{
				ctx.DrawRectangle(outOfRangeForeground, null, leftOutOfRangeRect);
			}

			if (hasRightOutOfRangeRegion)
			{
				ctx.DrawRectangle(outOfRangeForeground, null, rightOutOfRangeRect);
			}
		}

		private void DrawRangeBorder(DrawingContext ctx, Rect rangeBounds)
		{
			var activeRange = ActiveRange;
			var viewRange = ViewRange;
			var rangeBorderThickness = RangeBorderThickness;
			var rangeBorderBrush = RangeBorderBrush;
			// The side borders appear only when the matching active-range edge lies inside the
			// view. Top and bottom borders need only some overlap between the two ranges.
			var drawLeftBorder = rangeBorderThickness.Left > 0 && viewRange.Contains(activeRange.Begin);
			var drawRightBorder = rangeBorderThickness.Right > 0 && viewRange.Contains(activeRange.End);
			var drawTopBorder = rangeBorderThickness.Top > 0 && viewRange.Overlaps(activeRange);
			var drawBottomBorder = rangeBorderThickness.Bottom > 0 && viewRange.Overlaps(activeRange);

			var drawBorder = drawLeftBorder || drawRightBorder || drawTopBorder || drawBottomBorder;
			// A disabled control, a border with no visible side, or a missing brush all draw
			// nothing.
			if (!IsEnabled || !drawBorder || rangeBorderBrush == null)
			{
				return;
			}

			var shadowBrush = new SolidColorBrush(Color.FromArgb(0x88, 0x00, 0x00, 0x00));
			var leftBorderRect = Rect.Empty;
			var rightBorderRect = Rect.Empty;
			if (drawLeftBorder)
			{
				const double shadowWidth = 2;
				// The border is centred on the range edge, so half of it falls outside the range.
				// A semi-transparent shadow 2 units wider on each side is drawn first, underneath
				// it.
				leftBorderRect = new Rect(rangeBounds.Left - rangeBorderThickness.Left / 2, 0, rangeBorderThickness.Left, rangeBounds.Height);
				var leftShadowRect = new Rect(leftBorderRect.X - shadowWidth, leftBorderRect.Top, leftBorderRect.Width + (shadowWidth * 2), leftBorderRect.Height);

				ctx.DrawRectangle(shadowBrush, null, leftShadowRect);
				ctx.DrawRectangle(rangeBorderBrush, null, leftBorderRect);
			}

			if (drawRightBorder)
			{
				var rightBorderThickness = rangeBorderThickness.Right;
				rightBorderRect = new Rect(rangeBounds.Right - rightBorderThickness / 2, 0, rightBorderThickness, rangeBounds.Height);
				const double shadowWidth = 2;
				var rightShadowRect = new Rect(rightBorderRect.X - shadowWidth, rightBorderRect.Top, rightBorderRect.Width + (shadowWidth * 2), rightBorderRect.Height);

				ctx.DrawRectangle(shadowBrush, null, rightShadowRect);
				ctx.DrawRectangle(rangeBorderBrush, null, rightBorderRect);
			}

			if (drawTopBorder)
			{
				var borderWidth = rangeBounds.Width;
				var borderLeft = rangeBounds.Left;

				// The top border starts after the inner half of the left border and is shortened
				// by half of each drawn side border.
				if (drawLeftBorder)
				{
					borderLeft += rangeBorderThickness.Left / 2;
					borderWidth -= rangeBorderThickness.Left / 2;
				}

				if (drawRightBorder)
				{
					borderWidth -= rangeBorderThickness.Right / 2;
				}

				var rangeTopBorderRect = new Rect(borderLeft, 0, borderWidth, rangeBorderThickness.Top);
				ctx.DrawRectangle(rangeBorderBrush, null, rangeTopBorderRect);
			}

			if (drawBottomBorder)
			{
				var borderWidth = rangeBounds.Width;
				var borderLeft = rangeBounds.Left;

				// The same inset as the top border is used, placed at the bottom edge.
				if (drawLeftBorder)
				{
					borderLeft += rangeBorderThickness.Left / 2;
					borderWidth -= rangeBorderThickness.Left / 2;
				}

				if (drawRightBorder)
				{
					borderWidth -= rangeBorderThickness.Right / 2;
				}

				var rangeBottomBorderRect = new Rect(borderLeft, rangeBounds.Height - rangeBorderThickness.Bottom, borderWidth, rangeBorderThickness.Bottom);
				ctx.DrawRectangle(rangeBorderBrush, null, rangeBottomBorderRect);
			}
		}

		private static string FormatTickLabel(TimeSpan t, double tickIntervalMs)
		{
			// Times under a minute show as seconds. At 10 s or more with at least 1000 ms per
			// inch, they are whole numbers such as "20s". Otherwise up to two decimals are shown,
			// such as "2.5s".
			if (t.TotalMinutes < 1)
			{
				return t.TotalSeconds >= 10 && tickIntervalMs >= 1000 ?
					$"{t.TotalSeconds:N0}s" :
					$"{t.TotalSeconds:0.##}s";
			}

			var formattedValue = t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
			// Below 1000 ms per inch, hundredths are appended, with one trailing zero dropped. For
			// example, 1:05.50 becomes "1:05.5", while 1:05.00 gives "0" and adds nothing.
			if (tickIntervalMs < 1000)
			{
				var millisecondValue = t.ToString("ff");
				if (millisecondValue.EndsWith("0"))
				{
					millisecondValue = millisecondValue.Substring(0, 1);
				}

				if (millisecondValue != "0")
				{
					formattedValue += "." + millisecondValue;
				}
			}

			return formattedValue;
		}

		private static double GetTickIntervalMs(double msPerInch)
		{
			foreach (var entry in _tickIntervals)
			{
				if (msPerInch > entry[1])
				{
					return entry[0];
				}
			}

			// At zooms of 25 ms per inch or finer, no threshold is exceeded, and the finest
			// interval of 50 ms is used.
			return _tickIntervals[_tickIntervals.Length - 1][0];
		}

		private void FormatAutoToolTipContent()
		{
			var autoToolTip = AutoToolTip;
			if (autoToolTip != null)
			{
				// The tooltip shows CurrentTime as hours, minutes, seconds and hundredths.
				var content = $"{CurrentTime:hh\\:mm\\:ss\\.ff}";
				autoToolTip.Content = content;
			}
		}

		private void SetPreviewValueFromX(double x)
		{
			/* Temporarily track cursor position and enable the indicator to move and track
			   with the mouse. */
			var controlWidth = ActualWidth;
			if (controlWidth == 0)
			{
				return;
			}

			var percentHorizontal = x / controlWidth;
			// The fraction of the width is mapped onto the Minimum–Maximum span, which equals the
			// view range. Example: x = 100 on a width of 400, with Minimum 10 and Maximum 50,
			// gives 20 s.
			var positionTime = TimeSpan.FromSeconds(Minimum + (percentHorizontal * (Maximum - Minimum)));
			// Positions outside TotalRange clear PreviewTime, and the callback then hides the
			// marker.
			if (positionTime < TotalRange.Begin || positionTime > TotalRange.End)
			{
				PreviewTime = default;
				return;
			}

			PreviewTime = positionTime;
		}

		private void SetThumbVisible(bool visible)
		{
			var thumb = m_thumb;
			if (thumb != null)
			{
				// Collapsed, rather than Hidden, also removes the thumb from hit testing.
				thumb.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		private void HandleThumbDragDelta(object sender, DragDeltaEventArgs e)
		{
			FormatAutoToolTipContent();
		}

		private void HandleThumbDragStarted(object sender, DragStartedEventArgs e)
		{
			// Starting a drag hides the hover marker, because OnMouseMove stops updating it while
			// dragging.
			HasPreviewTime = false;
			FormatAutoToolTipContent();
		}

		private void HandleThumbMouseMove(object sender, MouseEventArgs e)
		{
			if (m_thumb != null && !m_thumb.IsDragging)
			{
				var x = e.GetPosition(this).X;
				SetPreviewValueFromX(x);
			}
		}

		private void HandleThumbMouseEnter(object sender, MouseEventArgs e)
		{
			/* Continue dragging scrubber if mouse is down while over the thumb */
			if (e.LeftButton != MouseButtonState.Pressed || !m_isDownOnThumb)
			{
				return;
			}

			// A synthetic left-button-down raised on the thumb lets the thumb take over the drag
			// again.
			var evt = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left) { RoutedEvent = MouseLeftButtonDownEvent };
			(sender as Thumb)?.RaiseEvent(evt);
		}

		private void HandleThumbLostMouseCapture(object sender, System.EventArgs e)
		{
			m_isDownOnThumb = false;
		}

		private static void HandleViewRangeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			var scrubber = (Scrubber)sender;
			var viewRange = (TimeRange)e.NewValue;
			// If CurrentTime lies in the new view, Value moves to it and the thumb shows;
			// otherwise the thumb is hidden.
			var isCurrentTimeVisibleInView = viewRange.Contains(scrubber.CurrentTime);
			if (isCurrentTimeVisibleInView)
			{
				scrubber.Value = scrubber.CurrentTime.TotalSeconds;
				scrubber.SetThumbVisible(true);
			}
			else
			{
				scrubber.SetThumbVisible(false);
			}

			var begin = viewRange.Begin.TotalSeconds;
			var end = viewRange.End.TotalSeconds;
			// Minimum and Maximum always mirror the view in seconds. SetPreviewValueFromX and
			// HandlePreviewTimeChanged convert between pixels and time through them.
			scrubber.Minimum = begin;
			scrubber.Maximum = end;
		}

		private static void HandleCurrentTimeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			var scrubber = (Scrubber)sender;
			var currentTime = (TimeSpan)e.NewValue;
			// Differences under a millisecond are ignored, which stops a round trip from
			// OnValueChanged re-applying the same time.
			if (Math.Abs(scrubber.Value - currentTime.TotalSeconds) > 0.001)
			{
				// The time must lie in the view, in the total range and, if required, in the
				// active range. Otherwise the thumb is hidden and Value is left where it is.
				var validInRange = scrubber.ViewRange.Contains(currentTime) && scrubber.TotalRange.Contains(currentTime);
				if (scrubber.IsPositionConstrainedToActiveRange)
				{
					validInRange &= scrubber.ActiveRange.Contains(currentTime);
				}

				if (validInRange)
				{
					scrubber.Value = currentTime.TotalSeconds;
					scrubber.SetThumbVisible(true);
				}
				else
				{
					scrubber.SetThumbVisible(false);
				}
			}
		}

		private static void HandlePreviewTimeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			var scrubber = (Scrubber)sender;
			double previewSeconds;
			double width;

			var previewTime = e.NewValue as TimeSpan?;
			// NaN marks a cleared preview, so one test below covers both a null time and a zero
			// width.
			previewSeconds = previewTime != null ? previewTime.Value.TotalSeconds : Double.NaN;
			width = scrubber.ActualWidth;

			if (!Double.IsNaN(previewSeconds) && width > 0)
			{
				// This is the inverse of SetPreviewValueFromX: the fraction of the Minimum–Maximum
				// span times the width gives the marker's Canvas.Left.
				var stepValue = (previewSeconds - scrubber.Minimum) / (scrubber.Maximum - scrubber.Minimum);
				var stepPosX = stepValue * width;
				Canvas.SetLeft(scrubber.m_seekMarker, stepPosX);
				scrubber.HasPreviewTime = true;
			}
			else
			{
				scrubber.HasPreviewTime = false;
			}
		}

		private ToolTip AutoToolTip
		{
			get
			{
				// The base Slider's non-public tooltip field is read by reflection once and
				// cached. If the field is missing, null is returned and the tooltip text is never
				// set.
				_autoToolTip ??= typeof(Slider).GetField("_autoToolTip", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(this) as ToolTip;
				return _autoToolTip;
			}
		}

		public TimeRange TotalRange
		{
			get => (TimeRange)GetValue(TotalRangeProperty);
			set => SetValue(TotalRangeProperty, value);
		}

		public TimeRange ActiveRange
		{
			get => (TimeRange)GetValue(ActiveRangeProperty);
			set => SetValue(ActiveRangeProperty, value);
		}

		public TimeRange ViewRange
		{
			get => (TimeRange)GetValue(ViewRangeProperty);
			set => SetValue(ViewRangeProperty, value);
		}

		public TimeSpan CurrentTime
		{
			get => (TimeSpan)GetValue(CurrentTimeProperty);
			set => SetValue(CurrentTimeProperty, value);
		}

		public TimeSpan? PreviewTime
		{
			get => (TimeSpan?)GetValue(PreviewTimeProperty);
			set => SetValue(PreviewTimeProperty, value);
		}

		public bool HasPreviewTime
		{
			get => (bool)GetValue(HasPreviewTimeProperty);
			set => SetValue(HasPreviewTimeProperty, value);
		}

		public bool IsPositionConstrainedToActiveRange
		{
			get => (bool)GetValue(IsPositionConstrainedToActiveRangeProperty);
			set => SetValue(IsPositionConstrainedToActiveRangeProperty, value);
		}

		public Brush RangeBackground
		{
			get => (Brush)GetValue(RangeBackgroundProperty);
			set => SetValue(RangeBackgroundProperty, value);
		}

		public Brush OutOfRangeForeground
		{
			get => (Brush)GetValue(OutOfRangeForegroundProperty);
			set => SetValue(OutOfRangeForegroundProperty, value);
		}

		public Thickness RangeBorderThickness
		{
			get => (Thickness)GetValue(RangeBorderThicknessProperty);
			set => SetValue(RangeBorderThicknessProperty, value);
		}

		public Brush RangeBorderBrush
		{
			get => (Brush)GetValue(RangeBorderBrushProperty);
			set => SetValue(RangeBorderBrushProperty, value);
		}

		public IWpfWaveformProvider WaveformRenderer
		{
			get => (IWpfWaveformProvider)GetValue(WaveformRendererProperty);
			set => SetValue(WaveformRendererProperty, value);
		}

		public WaveformSettings WaveformSettings
		{
			get => (WaveformSettings)GetValue(WaveformSettingsProperty);
			set => SetValue(WaveformSettingsProperty, value);
		}

		public string WaveformSource
		{
			get => (string)GetValue(WaveformSourceProperty);
			set => SetValue(WaveformSourceProperty, value);
		}

		public Effect WaveformEffect
		{
			get => (Effect)GetValue(WaveformEffectProperty);
			set => SetValue(WaveformEffectProperty, value);
		}
	}
}
