using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using Rectangle = OblaRo.Spatial.Rectangle;
using ITimelineTarget = OblaRo.Graphics.Animation.ITimelineTarget;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;

namespace OblaRo.Drawing
{
	/// <summary>
	/// Represents text in a <see cref="ScrollingTextCanvas" /> that can scroll vertically in timed segments.
	/// </summary>
	public class ScrollingText : DrawingContainer, ITimelineTarget
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="ScrollingText" /> class.
		/// </summary>
		/// <param name="canvasContext">A <see cref="CanvasContext" /> object that provides additional functionality for the instance.</param>
		public ScrollingText(ICanvasContext canvasContext)
			: base(canvasContext)
		{
			// Defaults are applied before any part reads the settings, so the first layout pass
			// sees the configured line counts, spacing and styles.
			Settings.SetDefaults();

			CanUserPan = false;
			CanUserDrag = false;

			// The plain text sits at ZIndex 30 and the emphasized band at 40, so the band always
			// draws over the same lines in the normal container.
			TextClippingContainer = new DrawingContainer(canvasContext)
			{
				ZIndex = 30,
				Layout = TextClippingContainerLayout
			};

			TextContainer = new ScrollingTextContainer(canvasContext);

			// Apply a container to the text to clip the overflow contents for the original text.

			TextClippingContainer.Children.Add(TextContainer);
			Children.Add(TextClippingContainer);

			// Apply a container to the text to clip the overflow contents for the text that is eligible for the emphasized area.

			EmphasizedTextClippingContainer = new DrawingContainer(canvasContext)
			{
				IsVisible = false,
				ZIndex = 40,
				Layout = EmphasizedTextClippingContainerLayout
			};

			// This is a second container kept at the same Y as TextContainer, so its copy of the
			// lines lines up with the plain text once the band's mask clips it.
			EmphasizedTextContainer = new ScrollingTextContainer(canvasContext);

			EmphasizedTextClippingContainer.Children.Add(EmphasizedTextContainer);
			Children.Add(EmphasizedTextClippingContainer);

			// Setup shortcuts to edit the backgrounds for the various clipping containers.

			BackgroundStyle = TextClippingContainer.Style;
			EmphasizedBackgroundStyle = EmphasizedTextClippingContainer.Style;

			// Setup a property animation for the scrolling contents.

			ScrollAnimation = PropertyAnimation.Create<PositionedLayout, IBoxed<float>>(AnimatableProperty.PositionedLayoutY);
			// Only TextContainer.Layout is animated; the emphasized container follows it through
			// OnTextContainerLayoutChanged.
			ScrollAnimation.Target = TextContainer.Layout;

			// Every scroll step moves the layout, which raises Changed, which runs UpdateParts and
			// UpdateText; the _isUpdatingParts guard stops that loop from re-entering.
			TextContainer.Layout.Changed += TextContainerLayout_Changed;
			RenderStateChanged += ScrollingText_RenderStateChanged;
			// Any change to Ranges clears the sync flag, so containers and keyframes are rebuilt
			// on the next update.
			Ranges.ItemsChanged += Ranges_ItemsChanged;
			// A change to the text style clears the cached metrics, so they are measured again.
			Settings.TextStyle.Changed += TextStyle_Changed;
		}

		#endregion

		#region Fields

		/// <summary>
		/// This is set while UpdateParts runs, so a layout change raised from inside UpdateText
		/// returns at once instead of recursing.
		/// </summary>
		private bool _isUpdatingParts;

		/// <summary>
		/// This stays true until Ranges changes; while it is set, SyncTextContainers does nothing,
		/// so metric or settings changes alone do not rebuild the containers.
		/// </summary>
		private bool _isRangesSynched;

		#endregion

		#region Properties

		/// <summary>
		/// Gets the clipping container for text that are outside the emphasized area.
		/// </summary>
		private CanvasDrawing<FilledStyle> TextClippingContainer { get; }

		/// <summary>
		/// Gets the clipping container for text that are inside the emphasized area.
		/// </summary>
		private CanvasDrawing<FilledStyle> EmphasizedTextClippingContainer { get; }

		/// <summary>
		/// Gets the layout for <see cref="TextClippingContainer" />.
		/// </summary>
		private RangeLayout TextClippingContainerLayout { get; } = new RangeLayout();

		/// <summary>
		/// Gets the layout for <see cref="EmphasizedTextClippingContainer" />.
		/// </summary>
		private RangeLayout EmphasizedTextClippingContainerLayout { get; } = new RangeLayout();

		/// <summary>
		/// Gets the <see cref="FilledStyle" /> object for <see cref="TextClippingContainer" />.
		/// </summary>
		private FilledStyle BackgroundStyle { get; }

		/// <summary>
		/// Gets the <see cref="FilledStyle" /> object for <see cref="EmphasizedTextClippingContainer" />.
		/// </summary>
		private FilledStyle EmphasizedBackgroundStyle { get; }

		/// <summary>
		/// Gets a <see cref="PropertyAnimation{T, U}" /> object for the scrolling <see cref="PositionedLayout.Y" /> property for <see cref="TextContainer" />.
		/// </summary>
		private IPropertyAnimation<PositionedLayout, IBoxed<float>> ScrollAnimation { get; }

		/// <summary>
		/// Gets a collection of text ranges that are eligible for scrolling in the current <see cref="ScrollingText" />.
		/// </summary>
		public ObservableList<ScrollingTextRange> Ranges { get; } = new ObservableList<ScrollingTextRange>();

		/// <summary>
		/// Gets an <see cref="ScrollingTextSettings" /> object that defines text-related settings for the current <see cref="ScrollingText" />.
		/// </summary>
		public ScrollingTextSettings Settings { get; } = new ScrollingTextSettings();

		/// <summary>
		/// Gets or sets the last <see cref="TextMetrics" /> object that was calculated for the overall line.
		/// </summary>
		private TextMetrics LineMetrics { get; set; }

		/// <summary>
		/// Gets or sets the last calculated digit width for te current text.
		/// </summary>
		private float DigitWidth { get; set; }

		/// <summary>
		/// Gets or sets the last calculated width for the page/line separator.
		/// </summary>
		private float PageLineSeparatorWidth { get; set; }

		/// <summary>
		/// Gets or sets the last calculated maximum line width.
		/// </summary>
		private float MaxLineWidth { get; set; }

		/// <summary>
		/// Gets the line spacing value to apply to the layout for the current <see cref="ScrollingText" />.
		/// </summary>
		private float LineSpacing => Settings.LineSpacing;

		/// <summary>
		/// Gets a container for the text that are eligible for the emphasized area.
		/// </summary>
		private ScrollingTextContainer EmphasizedTextContainer { get; }

		/// <summary>
		/// Gets a container for the text that aren't eligible for the emphasized area.
		/// </summary>
		public ScrollingTextContainer TextContainer { get; }

		/// <summary>
		/// Gets the imposed width for the text content, to avoid recalculations between layouts.
		/// </summary>
		public float TextWidth { get; private set; }

		/// <inheritdoc />
		public ITimeline Timeline
		{
			// The timeline drives the Y animation, and its Position is read to place the text
			// straight after the keyframes are rebuilt.
			get => ScrollAnimation.Timeline;
			set => ScrollAnimation.Timeline = value;
		}

		/// <summary>
		/// Gets the <see cref="ICanvasContext" /> object that provides additional functionality for the instance.
		/// </summary>
		public new ICanvasContext CanvasContext => base.CanvasContext;

		#endregion

		#region Methods

		/// <inheritdoc />
		public override Extent GetForegroundBounds()
		{
			return Transforms.LayoutBounds;
		}

		/// <summary>
		/// Caches information from the given <see cref="ICanvas" /> instance, to a <see cref="ScrollingText" />.
		/// </summary>
		/// <param name="canvas">An <see cref="ICanvas" /> object to use.</param>
		protected override void BindCanvas(Canvas canvas)
		{
			base.BindCanvas(canvas);

			// The parts need a canvas context to measure text, so they are laid out again once a
			// canvas is bound.
			UpdateParts();
		}

		/// <inheritdoc />
		protected override Layout CreateDefaultLayout()
		{
			return new RangeLayout();
		}

		/// <inheritdoc />
		public override CanvasDrawing CloneEmpty()
		{
			return new ScrollingText(CanvasContext);
		}

		/// <summary>
		/// Gets the line metrics for the current <see cref="ScrollingText" />.
		/// </summary>
		/// <param name="canvasContext">A <see cref="CanvasContext" /> object that provides additional functionality for the instance.</param>
		/// <returns>A <see cref="TextMetrics" /> object.</returns>
		public TextMetrics GetLineMetrics(ICanvasContext canvasContext)
		{
			GetLineMetrics(canvasContext, out var lineMetrics, out _, out _, out _);

			return lineMetrics;
		}

		/// <summary>
		/// Gets the primary text metrics, digit width, and maximum line width, for the current <see cref="ScrollingText" />.
		/// </summary>
		/// <param name="canvasContext">A <see cref="CanvasContext" /> object that provides additional functionality for the instance.</param>
		/// <param name="lineMetrics">Receives a <see cref="TextMetrics" /> object.</param>
		/// <param name="digitWidth">Receives the digit width.
		/// </param>
		/// <param name="pgLnSeparatorWidth">Receives the page/line separator width.
		/// </param>
		/// <param name="maxLineWidth">Receives the maximum line width.</param>
		protected void GetLineMetrics(ICanvasContext canvasContext, out TextMetrics lineMetrics, out float digitWidth, out float pgLnSeparatorWidth, out float maxLineWidth)
		{
			// Attempt to derive render from state, which will cache results temporarily if not yet cached.

			var textStyle = Settings.TextStyle;
			// Each metric is cached after first use, and a zero or null value means it has not
			// been measured yet. TextStyle_Changed clears these caches, so a later style change is
			// measured again.
			var metrics = LineMetrics;
			digitWidth = DigitWidth;
			pgLnSeparatorWidth = PageLineSeparatorWidth;
			maxLineWidth = MaxLineWidth;

			// Ensure line metrics are available for computing final transform.

			if (metrics == null)
			{
				// Determine font dimensions based on single line metrics, which is standard for all lines.

				var sampleLine = "ABCDEFGHIJKLMNOPQRSTUVWXYZ-abcdefghijklmnopqrstuvwxyz-1234567890";
				// One sample line with upper case, lower case, digits and a dash gives a line
				// height that covers ascenders and descenders for every line.
				metrics = canvasContext.MediaProvider.GetTextMetrics(sampleLine, textStyle.Format);
			}

			LineMetrics = lineMetrics = metrics;

			// Ensure a digit size's been calculated as well, to help derive maximum line width, or set a default value if no ranges are present.

			if (digitWidth == 0.0F)
			{
				const string str = "8";

				var digitMetrics = canvasContext.MediaProvider.GetTextMetrics(str, textStyle.Format);
				var digitSize = digitMetrics.NaturalSize;

				// Digits are taken as equal width, so page and line numbers are sized as digit
				// count times this width.
				DigitWidth = digitWidth = digitSize.Width;
			}

			if (pgLnSeparatorWidth == 0.0F)
			{
				const string str = ":";

				var pgLnSepMetrics = canvasContext.MediaProvider.GetTextMetrics(str, textStyle.Format);
				var pgLnSepSize = pgLnSepMetrics.NaturalSize;

				PageLineSeparatorWidth = pgLnSeparatorWidth = pgLnSepSize.Width;
			}

			// If maximum width hasn't already been determined, then we'll have to calculate it.  We'll start by identify the longest lines, and checking those.

			if (maxLineWidth == 0.0F)
			{
				// Measure only the lines with the most characters.

				const int searchDepth = 10;
				var mostVariableLines = ReadOnlyArray.Create<TranscriptLine>(Ranges.SelectToArray(r => r.Lines)).OrderByDescending(l => l.PageLine.ToString().Length + l.PrefixedText.Length).Take(searchDepth).ToList();

				// The highest page is taken from the last line of each range; if there are no
				// ranges, or a range has no lines, the value falls back to 1.
				var maxPage = Ranges.Select(r => r.Lines.LastOrDefault()?.Page ?? 1).DefaultIfEmpty(1).Max();

				foreach (var line in mostVariableLines)
				{
					var lineTextMetrics = canvasContext.MediaProvider.GetTextMetrics(line.PrefixedText, textStyle.Format);

					// Use a fast calculation to account for page prefixing.

					var lineWidth = lineTextMetrics.NaturalSize.Width;

					if (Settings.IncludePageLines)
					{
						// Line numbers are given a fixed two digits.
						var lineNumWidths = 2.0F * digitWidth;
						var pageNumWidth = line.Page.CountDigits() * digitWidth;
						// Page numbers are padded to the width of the largest page. For example,
						// with a 2-digit maxPage, a line on page 7 gets one extra digit width, so
						// page 7 and page 12 line up.
						var pageNumExtraWidth = maxPage.CountDigits() * digitWidth - pageNumWidth;

						var pageLineGapWidth = Settings.PageLineGapWidth;

						// An example: digit width 10, separator 4, gap 20, text 500 and maxPage
						// 120 on page 5 gives 20+10+4+20+20+500 = 574.
						lineWidth = pageNumExtraWidth + pageNumWidth + pgLnSeparatorWidth + lineNumWidths + pageLineGapWidth + lineTextMetrics.NaturalSize.Width;
					}

					// When maxLineWidth was taken from the cache, the loop above is skipped, and
					// this keeps the largest width measured.
					if (lineWidth > maxLineWidth)
					{
						maxLineWidth = lineWidth;
					}
				}
			}
		}

		/// <inheritdoc />
		protected override void OnShapeChanging()
		{
			base.OnShapeChanging();

			UpdateParts();
		}

		/// <inheritdoc />
		protected override void OnTransformChanged(LayoutTransformChanges changes)
		{
			// Ensure the parts are updated before the change is propogated.

			UpdateParts();

			base.OnTransformChanged(changes);
		}

		/// <summary>
		/// Updates parts.
		/// </summary>
		private void UpdateParts()
		{
			// There is nothing to lay out without a context or any ranges.
			if (CanvasContext is not { } canvasContext || Ranges.Count == 0) { return; }

			// The flag is checked and set under the lock, so only one caller runs the body. Other
			// callers return straight away and do not wait.
			using (SyncLock.Lock())
			{
				if (_isUpdatingParts) { return; }

				_isUpdatingParts = true;
			}

			try
			{
				// Layout notifications are held back while the parts change, so the Changed
				// handler does not fire for each step partway through.
				using (TextContainer.Layout.BeginNotifySuspensionScope())
				{
					// Setup text metrics.  Can return early if container dimensions aren't yet defined.

					var containerWidth = TextClippingContainerLayout.Range.FullSize.Width;

					// The container has no width until its layout is set; measuring before then
					// would lay out zero-width text.
					if (containerWidth == 0.0F) { return; }

					var defaultLineMetrics = GetLineMetrics(canvasContext);
					// Every line has the same height: the natural line height scaled by
					// LineSpacing. Visible heights are this value times a line count.
					var lineHeight = defaultLineMetrics.NaturalLineHeight * LineSpacing;
					var normalHeight = lineHeight * Settings.LineCount;
					var emphasizedHeight = lineHeight * Settings.EmphasizedLineCount;

					// Setup additional containers for the emphasized clipping area, when one exists for the current configuration.

					if (emphasizedHeight > 0.0F)
					{
						EmphasizedTextClippingContainer.IsVisible = true;

						// Position of half of the extra lines, aside from one, as a baseline.

						var offsetY = lineHeight * ((Settings.LineCount - Settings.EmphasizedLineCount) / 2.0F);

						// If the lines are symmetric, but of a different parity then we'll want to adjust the position, as well, to shift up or down by a half line width.

						var oddLinesWithEvenEmphasis = Settings.LineCount % 2 == 1 && Settings.EmphasizedLineCount % 2 == 0;
						var evenLinesWithOddEmphasis = Settings.LineCount % 2 == 0 && Settings.EmphasizedLineCount % 2 == 1;

						if (oddLinesWithEvenEmphasis || evenLinesWithOddEmphasis)
						{
							// With mixed parity, the plain centre falls on half a line, so the
							// band is moved by half a line to line up with whole lines. A single
							// emphasized line moves down; wider bands move up.
							offsetY += Settings.EmphasizedLineCount == 1 ? lineHeight / 2.0F : -lineHeight / 2.0F;
						}

						var emphasizedExtent = new Extent(0, offsetY, containerWidth, emphasizedHeight);

						// The mask limits the emphasized copy to the band; outside it, the plain
						// text below shows through.
						EmphasizedTextClippingContainer.Mask = new Rectangle(emphasizedExtent);
					}

					// Update container dimensions.

					var extent = new Extent(0, 0, containerWidth, normalHeight);
					var contentSize = new Size(containerWidth, normalHeight);

					// Both clipping containers get the same extent, so mask coordinates match the
					// plain text coordinates.
					TextClippingContainerLayout.Range.SetBounds(extent, contentSize);
					EmphasizedTextClippingContainerLayout.Range.SetBounds(extent, contentSize);

					// Update backgrounds.

					var emphasizedBackgroundFill = Settings.EmphasizedBackgroundFill;
					// A null fill leaves the current style unchanged. Only an actual change is
					// assigned, which avoids needless style change notifications.
					if (emphasizedBackgroundFill?.IsEquivalent(EmphasizedBackgroundStyle.Fill) == false)
					{
						EmphasizedBackgroundStyle.Fill = emphasizedBackgroundFill;
					}

					var backgroundFill = Settings.BackgroundFill;
					if (backgroundFill?.IsEquivalent(BackgroundStyle.Fill) == false)
					{
						BackgroundStyle.Fill = backgroundFill;
					}

					// The shape is replaced only when the bounds differ, because each assignment
					// causes a shape change and another UpdateParts call.
					if (Shape is not Rectangle rectangle || !rectangle.Bounds.IsEquivalent(Transforms.LayoutBounds))
					{
						Shape = new Rectangle(Transforms.LayoutBounds);
					}

					UpdateText();
				}
			}
			finally
			{
				using (SyncLock.Lock())
				{
					_isUpdatingParts = false;
				}
			}
		}

		/// <summary>
		/// Synchronizes text containers with lines eligible for ranges.
		/// </summary>
		/// <param name="ranges">The current list of ranges.</param>
		/// <param name="normalContainers">The current list of normal-item containers.</param>
		/// <param name="emphasizedContainers">The current list of emphasized-item containers.</param>
		/// <param name="canvasContext">A <see cref="CanvasContext" /> object that provides additional functionality for the instance.</param>
		private bool SyncTextContainers(IReadOnlyArray<ScrollingTextRange> ranges, List<ScrollingTextRangeContainer> normalContainers, List<ScrollingTextRangeContainer> emphasizedContainers, ICanvasContext canvasContext)
		{
			var synced = false;

			// This runs only after Ranges has changed; false is returned in every other case, so
			// the keyframes are not rebuilt.
			if (!_isRangesSynched)
			{
				GetLineMetrics(canvasContext, out var lineMetrics, out var digitWidth, out var pgLnSeparatorWidth, out var maxLineWidth);

				var metrics = lineMetrics;
				var lineHeight = metrics.NaturalLineHeight * LineSpacing;
				var lineSize = new Size(Transforms.LayoutSize.Width, lineHeight);

				// Ensure text content area is vertically centered with horizontal padding.

				var containerWidth = TextClippingContainerLayout.Range.FullSize.Width;
				var paddingX = Settings.Padding.Left;

				// The content is kept at least 1160 wide but never wider than the container. Any
				// extra width becomes padding that centres the text.
				var retentionWidth = Math.Min(containerWidth, Math.Max(maxLineWidth, Constants.TranscriptLineWidthDefault)); // Desired width that can be resided, before clipping begins.

				// For example, a container of 1600 with a retention width of 1200 gives padding of
				// at least 200 per side. When the text fills the container, the padding is 0, even
				// if Settings.Padding.Left is set.
				paddingX = containerWidth > retentionWidth ? Math.Max(paddingX, (containerWidth - retentionWidth) / 2.0F) : 0;

				var offsetX = paddingX;
				// This centres the natural glyph height inside the taller line that LineSpacing
				// makes.
				var offsetY = (lineHeight - metrics.NaturalLineHeight) / 2.0F;
				var offset = new Point(offsetX, offsetY);

				// This is set before the containers are built, so a nested update during
				// construction does not rebuild them again.
				_isRangesSynched = true;

				// Remove any outdated containers.

				if (0 < normalContainers.RemoveAll(r => !ranges.Contains(r.Range)))
				{
					synced = true;
				}

				if (0 < emphasizedContainers.RemoveAll(r => !ranges.Contains(r.Range)))
				{
					synced = true;
				}

				// Add any new containers.

				foreach (var range in ranges)
				{
					// Regular font size with normal contents.

					if (!normalContainers.Any(c => c.Range == range))
					{
						var textStyle = Settings.TextStyle;

						if (Settings.UseHighlighterColor && range.Highlighter != null)
						{
							// The style is cloned, so the highlighter colour only changes this
							// range and not the shared Settings.TextStyle.
							textStyle = (TextStyle)textStyle.Clone(true);
							textStyle.Fill = new SolidColorBrush(range.Highlighter.Color);
						}

						var includePageLines = Settings.IncludePageLines;
						var pageLineGapWidth = Settings.PageLineGapWidth;
						
						var normalContainer = new ScrollingTextRangeContainer(range, textStyle, includePageLines, lineSize, offset, digitWidth, pgLnSeparatorWidth, pageLineGapWidth, canvasContext);
						normalContainers.Add(normalContainer);
						
						synced = true;
					}

					// Emphasized font size with line contents inverted or emphasized colors in a new container with a border.

					if (Settings.EmphasizedLineCount > 0 && !emphasizedContainers.Any(c => c.Range == range))
					{
						// Note that we want to show the main text color in the border and background of the lines.

						var textStyle = Settings.EmphasizedTextStyle;
						Brush backgroundFill = null;

						// When emphasized, highlighted lines show black text on the highlighter
						// colour, which turns the normal coloured text around.
						if (Settings.UseHighlighterColor && range.Highlighter != null)
						{
							textStyle = (TextStyle)textStyle.Clone(true);
							textStyle.Fill = new SolidColorBrush("#000");
							backgroundFill = new SolidColorBrush(range.Highlighter.Color);
						}

						var includePageLines = Settings.IncludePageLines;
						var pageLineGapWidth = Settings.PageLineGapWidth;

						var emphasizedContainer = new ScrollingTextRangeContainer(range, textStyle, includePageLines, lineSize, offset, digitWidth, pgLnSeparatorWidth, pageLineGapWidth, canvasContext);
						// With no highlighter, this is null and the emphasized container has no
						// background of its own.
						emphasizedContainer.Style.Fill = backgroundFill;

						emphasizedContainers.Add(emphasizedContainer);
						
						synced = true;
					}
				}

				// Ensure containers are sorted by start time and scene display order.

				if (synced)
				{
					// RebuildKeyframes and SyncTextDrawings match normal and emphasized containers
					// by range, and both lists are sorted the same way.
					normalContainers.Sort(SortContainers);
					emphasizedContainers.Sort(SortContainers);
				}
			}

			return synced;
		}

		/// <summary>
		/// Sorts two <see cref="ScrollingTextRangeContainer" /> objects.
		/// </summary>
		/// <param name="x">A <see cref="ScrollingTextRangeContainer" /> object to sort.</param>
		/// <param name="y">A <see cref="ScrollingTextRangeContainer" /> object to sort.</param>
		/// <returns>A value indicating the relative order of the two containers.</returns>
		private static int SortContainers(ScrollingTextRangeContainer x, ScrollingTextRangeContainer y)
		{
			// Order containers by start time.

			var timeComparison = TimeSpan.Compare(x.Range.TimeRange.Begin, y.Range.TimeRange.Begin);
			// Ranges are ordered by start time first.
			if (timeComparison != 0) { return timeComparison; }

			// Sort by scene display order.

			timeComparison = Comparer<int?>.Default.Compare(x.Range.Scene?.DisplayOrder, y.Range.Scene?.DisplayOrder);
			if (timeComparison != 0) { return timeComparison; }

			// List.Sort is not stable, so containers that tie may not keep their original order.
			return 0; // Maintain original order
		}

		/// <summary>
		/// Rebuilds the key frames for <see cref="TextContainer" />.
		/// </summary>
		/// <param name="ranges">The current list of ranges.</param>
		/// <param name="normalContainers">The current list of normal-item containers.</param>
		/// <param name="emphasizedContainers">The current list of emphasized-item containers.</param>
		/// <param name="canvasContext">A <see cref="CanvasContext" /> object that provides additional functionality for the instance.</param>
		private void RebuildKeyframes(IReadOnlyArray<ScrollingTextRange> ranges, List<ScrollingTextRangeContainer> normalContainers, List<ScrollingTextRangeContainer> emphasizedContainers, ICanvasContext canvasContext)
		{
			var lineHeight = GetLineMetrics(canvasContext).NaturalLineHeight * LineSpacing;

			// Note that we add keyframes for the beginning and end of each line; smooth scrolling applies a transition duration and offset.

			var transitionDuration = Settings.LineTransitionDuration.TotalMilliseconds;
			var transitionOffset = Settings.LineTransitionOffset.TotalMilliseconds;
			var easingFunction = new EasingFunction(Easing.Linear);
			var firstKeyFrameRange = ranges.FirstOrDefault(r => r.UseForKeyFrames);

			var firstKeyFrameRangeIndex = ranges.IndexOf(firstKeyFrameRange);
			// This scrolls past the lines of ranges that come before the first keyframe range, so
			// that range's first line is the current one. If no range qualifies, the index is -1
			// and Take gives nothing.
			var offsetY = -ranges.ToReadOnly().Take(firstKeyFrameRangeIndex).Sum(r => r.Lines.Count) * lineHeight;

			if (!Settings.UseSmoothScrolling)
			{
				transitionDuration = 0;
				transitionOffset = 0;
				easingFunction = new EasingFunction(Easing.None);
			}

			// Offset by the first ranges for the user-configured line position in the middle, accounting for even vs odd parity.
			// A half-line offset is subtracted when the number of lines is odd.

			if (Settings.CurrentLinePosition == ScrollingTextCurrentLinePosition.Middle)
			{
				// This puts the current line at the centre row. For example, LineCount 5 moves the
				// text down 2 lines and LineCount 4 moves it down 2 lines.
				offsetY += Settings.LineCount % 2 == 0 ? lineHeight * (Settings.LineCount / 2F) : lineHeight * (Settings.LineCount / 2F) - lineHeight / 2.0F;
			}
			else if (Settings.CurrentLinePosition == ScrollingTextCurrentLinePosition.Top)
			{
				// In Top mode there is a fixed offset of 64 units instead of a whole number of
				// lines.
				offsetY += 64F;
			}

			var hasKeyFrames = firstKeyFrameRange != null;
			List<AnimatablePropertyKeyFrame<PositionedLayout, IBoxed<float>>> keyFrames = null;

			if (hasKeyFrames)
			{
				keyFrames = new List<AnimatablePropertyKeyFrame<PositionedLayout, IBoxed<float>>>
				{
					ScrollAnimation.CreateKeyFrame(Boxed.Box(offsetY), TimeSpan.Zero),
					ScrollAnimation.CreateKeyFrame(Boxed.Box(offsetY), firstKeyFrameRange.TimeRange.Begin)
				};
			}
			else
			{
				// With no keyframe ranges, the earlier keyframes are cleared and a single keyframe
				// is added, which pins the text to offsetY.
				ScrollAnimation.KeyFrames.Clear();
				ScrollAnimation.AddKeyFrame(Boxed.Box(offsetY), TimeSpan.Zero);
			}

			var positionY = 0.0F;

			for (var i = 0; i < normalContainers.Count; i++)
			{
				var normalContainer = normalContainers[i];
				// The emphasized container is matched to the normal one by range.
				var emphasizedContainer = emphasizedContainers.FirstOrDefault(c => c.Range == normalContainer.Range);
				var range = normalContainer.Range;

				normalContainer.Layout.Y = positionY;
				if (emphasizedContainer != null)
				{
					emphasizedContainer.Layout.Y = positionY;
				}

				// Ranges are stacked one under another in sorted order, each as tall as its line
				// count.
				positionY += range.Lines.Count * lineHeight;

				// Ranges that don't give keyframes still take up space, but they do not move the
				// scroll position.
				if (!range.UseForKeyFrames) { continue; }

				// Setup keyframe containers for line positions.

				for (var j = 0; j < range.Lines.Count; j++)
				{
					var line = range.Lines[j];

					// The line holds still from its start plus the transition until just before it
					// stops. The easing between one line's stop and the next line's start gives
					// the scroll.
					var currentStartTime = line.VideoStartTime.TotalMilliseconds + transitionDuration;
					var currentStopTime = line.VideoStopTime.TotalMilliseconds - 1.0D;

					if (currentStartTime < line.VideoStartTime.TotalMilliseconds)
					{
						currentStartTime = line.VideoStartTime.TotalMilliseconds;
					}
					else if (currentStartTime >= currentStopTime)
					{
						// For lines shorter than the transition, the hold is shortened to 1 ms
						// before the stop time, so the keyframes stay in order.
						currentStartTime = currentStopTime - 1.0D;
					}

					// TransitionOffset moves both times earlier, so the scroll can begin before
					// the line is spoken.
					currentStartTime -= transitionOffset;
					currentStopTime -= transitionOffset;

					if (hasKeyFrames)
					{
						keyFrames.Add(ScrollAnimation.CreateKeyFrame( Boxed.Box(offsetY), TimeSpan.FromMilliseconds(currentStartTime), easingFunction));
						keyFrames.Add(ScrollAnimation.CreateKeyFrame(Boxed.Box(offsetY), TimeSpan.FromMilliseconds(currentStopTime)));
					}

					// Each line moves the content up by one line height, so the next line reaches
					// the current position.
					offsetY -= lineHeight;
				}
			}

			if (hasKeyFrames)
			{
				// All keyframes are swapped in at once, which replaces the ones from the last
				// build.
				ScrollAnimation.KeyFrames.SetItems(keyFrames.AsReadOnlyArray());
			}
		}

		/// <summary>
		/// Synchronizes child drawings with eligble ranges.
		/// </summary>
		/// <param name="normalContainers">The current list of normal-item containers.</param>
		/// <param name="emphasizedContainers">The current list of emphasized-item containers.</param>
		/// <param name="canvasContext">A <see cref="CanvasContext" /> object that provides additional functionality for the instance.</param>
		private void SyncTextDrawings(List<ScrollingTextRangeContainer> normalContainers, List<ScrollingTextRangeContainer> emphasizedContainers, ICanvasContext canvasContext)
		{
			var metrics = GetLineMetrics(canvasContext);

			var lineHeight = metrics.NaturalLineHeight * LineSpacing;
			var textContainerHeight = lineHeight * Settings.LineCount;
			
			// Since TextContainer.Layout begins at 0 at each negative increment path, we want to add any already-offset distance we've already traversed off-screen -- this is how we get the desired ranges for which we
			// want to add text items.

			var drawingFilterRange = new Range(-TextContainer.Layout.Y, -TextContainer.Layout.Y + textContainerHeight);

			var addedDrawings = new List<TextDrawing>();
			var removedDrawings = new List<TextDrawing>();

			// Keep a margin on either side for the text that is about to appear or disappear.

			const int margin = 10;

			// Create any containers based on line ranges.

			for (var i = 0; i < normalContainers.Count; i++)
			{
				var normalItemsContainer = normalContainers[i];
				var emphasizedItemsContainer = emphasizedContainers.FirstOrDefault(c => c.Range == normalItemsContainer.Range);

				var normalLinesHeight = lineHeight * normalItemsContainer.Range.Lines.Count;
				var emphasizedLinesHeight = emphasizedItemsContainer?.Range.Lines.Count * lineHeight ?? 0.0F;

				var normalLinePosition = normalItemsContainer.Layout.Y;
				var emphasizedLinePosition = emphasizedItemsContainer?.Layout.Y ?? 0.0F;

				// This tests whether the container's span overlaps the visible window. A container
				// that is fully off screen loses all its children.
				var normalItemsContainerHasContent = normalLinePosition + normalLinesHeight >= drawingFilterRange.Begin && normalLinePosition < drawingFilterRange.End;
				var emphasizedItemsContainerHasContent = emphasizedItemsContainer != null && emphasizedLinePosition + emphasizedLinesHeight >= drawingFilterRange.Begin && emphasizedLinePosition < drawingFilterRange.End;

				// Clear containers to ensure there's no overlap.

				if (!normalItemsContainerHasContent)
				{
					normalItemsContainer.Children.Clear();
				}

				if (!emphasizedItemsContainerHasContent)
				{
					emphasizedItemsContainer?.Children.Clear();
				}

				if (!normalItemsContainerHasContent && !emphasizedItemsContainerHasContent) { continue; }

				// Add text containers for each range, and ensure there's only the necessary texts in those containers.

				// Normal items.

				if (normalItemsContainerHasContent)
				{
					addedDrawings.Clear();
					removedDrawings.Clear();

					// The 10-unit margin picks up drawings just outside the window, so they can be
					// hidden or removed as they leave.
					var expandedDrawingFilterRange = new Range(drawingFilterRange.Begin - margin, drawingFilterRange.End + margin);

					foreach (var textDrawing in normalItemsContainer.GetDrawings(expandedDrawingFilterRange))
					{
						var layout = (PositionedLayout)textDrawing.Layout;
						var drawingPosition = normalItemsContainer.Layout.Y + layout.Y;
						// The normal extent is 10 units taller than a line, so a line stays
						// visible a little longer than in the emphasized copy.
						var drawingExtent = new Range(drawingPosition, drawingPosition + lineHeight + 10);
						
						textDrawing.IsVisible = drawingExtent.Overlaps(drawingFilterRange);

						if (textDrawing.IsVisible && textDrawing.Parent != normalItemsContainer)
						{
							addedDrawings.Add(textDrawing);
						}
						else if (!textDrawing.IsVisible && textDrawing.Parent == normalItemsContainer)
						{
							removedDrawings.Add(textDrawing);
						}
					}

					// Only drawings whose visibility changed are added or removed, which keeps
					// changes to the child collection small.
					normalItemsContainer.Children.AddRange(addedDrawings.AsReadOnlyArray());
					normalItemsContainer.Children.RemoveRange(removedDrawings.AsReadOnlyArray());
				}

				// Emphasized items.

				if (emphasizedItemsContainerHasContent)
				{
					addedDrawings.Clear();
					removedDrawings.Clear();

					var expandedDrawingFilterRange = new Range(drawingFilterRange.Begin - margin, drawingFilterRange.End + margin);

					foreach (var textDrawing in emphasizedItemsContainer.GetDrawings(expandedDrawingFilterRange))
					{
						var layout = (PositionedLayout)textDrawing.Layout;
						var drawingPosition = emphasizedItemsContainer.Layout.Y + layout.Y;
						var drawingExtent = new Range(drawingPosition, drawingPosition + lineHeight);

						textDrawing.IsVisible = drawingExtent.Overlaps(drawingFilterRange);

						if (textDrawing.IsVisible && textDrawing.Parent != emphasizedItemsContainer)
						{
							addedDrawings.Add(textDrawing);
						}
						else if (!textDrawing.IsVisible && textDrawing.Parent == emphasizedItemsContainer)
						{
							removedDrawings.Add(textDrawing);
						}
					}

					emphasizedItemsContainer.Children.AddRange(addedDrawings.AsReadOnlyArray());
					emphasizedItemsContainer.Children.RemoveRange(removedDrawings.AsReadOnlyArray());
				}
			}
		}

		/// <summary>
		/// Updates the text according to the display time.
		/// </summary>
		private void UpdateText()
		{
			// The lock is held for the whole update; UpdateParts calls this while its flag is set.
			using var _ = SyncLock.Lock();

			var canvasContext = Canvas?.CanvasContext;
			var ranges = Ranges.ReadOnly;

			if (canvasContext == null) { return; }

			var normalContainers = TextContainer.Children.OfType<ScrollingTextRangeContainer>().ToList();
			var emphasizedContainers = EmphasizedTextContainer.Children.OfType<ScrollingTextRangeContainer>().ToList();

			// Synchronize line stores with the present line ranges.

			if (SyncTextContainers(ranges, normalContainers, emphasizedContainers, canvasContext))
			{
				RebuildKeyframes(ranges, normalContainers, emphasizedContainers, canvasContext);

				// Update text offset to match current display time.

				if (ScrollAnimation.TryGetInterpolatedValue(Timeline.Position, out var absoluteOffsetY))
				{
					TextContainer.Layout.Y = absoluteOffsetY.Value;
					// This is called directly because UpdateParts holds back layout notifications.
					OnTextContainerLayoutChanged();
				}
			}

			// Synchronize text drawing objects with the present line ranges.

			SyncTextDrawings(normalContainers, emphasizedContainers, canvasContext);

			// Update containers if children have changed.
			
			if (!TextContainer.Children.IsSequenceEquivalent(normalContainers.AsReadOnlyArray()))
			{
				// Children are replaced only when the order or items differ, which avoids a full
				// reset on every update.
				TextContainer.Children.SetItems(normalContainers.AsReadOnlyArray());
			}

			if (!EmphasizedTextContainer.Children.IsSequenceEquivalent(emphasizedContainers.AsReadOnlyArray()))
			{
				EmphasizedTextContainer.Children.SetItems(emphasizedContainers.AsReadOnlyArray());
			}
		}

		/// <summary>
		/// Handles updates when <see cref="ScrollingText.TextContainer" />'s position changes.
		/// </summary>
		private void OnTextContainerLayoutChanged()
		{
			// Update the emphasized text container position so that it's clipping contents remain consistent.

			var requestedY = TextContainer.Layout.Y;
			var canvasContext = CanvasContext;

			// The emphasized copy follows the scroll only when a band exists.
			if (canvasContext != null && Settings.EmphasizedLineCount > 0)
			{
				EmphasizedTextContainer.Layout.Y = requestedY;
			}

			// Since clipping containers' sizes may change, ensure parts remained updated.

			UpdateParts();
		}

		/// <summary>
		/// Handles updates when <see cref="TextContainer" />'s layout changes.
		/// </summary>
		/// <param name="sender">The event source.</param>
		/// <param name="e">A <see cref="EventArgs" /> object that provides additional information for the event.</param>
		private void TextContainerLayout_Changed(object sender, EventArgs e)
		{
			OnTextContainerLayoutChanged();
		}

		/// <summary>
		/// Handles updates when the current <see cref="ScrollingText" />'s <see cref="Drawing.RenderState" /> has changed.
		/// </summary>
		/// <param name="sender">The event source.</param>
		/// <param name="e">A <see cref="ValueChangeEventArgs{T}" /> object that provides additional information for the event.</param>
		private void ScrollingText_RenderStateChanged(object sender, ValueChangeEventArgs<RenderState> e)
		{
			if (e.Value == RenderState.Rendered)
			{
				// Transforms are updated off the render thread once the drawing has rendered. The
				// result is ignored.
				_ = Task.Run<bool>(UpdateTransforms);
			}
		}

		private void Ranges_ItemsChanged(object sender, CollectionChangeEventArgs<ScrollingTextRange> e)
		{
			_isRangesSynched = false;
			// UpdateText removes the containers of ranges that are no longer present.
			UpdateText();
		}

		private void TextStyle_Changed(object sender, EventArgs e)
		{
			LineMetrics = null;
			DigitWidth = PageLineSeparatorWidth = MaxLineWidth = 0.0F;
		}

		#endregion
	}
}
