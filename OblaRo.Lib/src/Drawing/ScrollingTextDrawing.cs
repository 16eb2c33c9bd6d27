/*
 * Shows a set of transcript text ranges as a scrolling window of a fixed number of lines, driven
 * by a timeline. Each range gets a container in a normal text layer. When an emphasized line count
 * is set, each range also gets a twin in an emphasized layer with a higher ZIndex, masked to a
 * band of rows. A property animation moves the normal text container's Y through keyframes built
 * from each line's video start and stop times. Each Y change is copied to the emphasized layer and
 * runs UpdateParts, which sizes the clipping layers and calls UpdateText. UpdateText rebuilds
 * containers and keyframes only after Ranges changes, and attaches only the line drawings that
 * fall inside the visible window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Services;
using ITimelineTarget = OblaRo.Graphics.Animation.ITimelineTarget;
using IHasTimeline = OblaRo.Graphics.Animation.IHasTimeline;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;

namespace OblaRo.Drawing
{
	using Animation;
	using Collections;
	using Extensions;
	using Models;
	using Settings;
	using Spatial;
	using Transcripts;

	public class ScrollingTextDrawing : DrawingContainer, ITimelineTarget, IHasTimeline
	{
		/// <summary>
		/// Multiplier applied to the measured natural line height; every row height in this class
		/// is NaturalLineHeight times this value.
		/// </summary>
		float LineSpacing => Settings.LineSpacing;

		/// <summary>
		/// Re-entrancy guard for UpdateParts, read and written only under SyncLock. UpdateText can
		/// move the text container, whose change handler calls UpdateParts again; while the flag is
		/// set, that nested call returns at once.
		/// </summary>
		private bool _isUpdatingParts;
		/// <summary>
		/// Cleared whenever Ranges changes; while it is true, SyncTextContainers does nothing and
		/// returns false, so containers and keyframes are not rebuilt.
		/// </summary>
		private bool _isRangesSynched;

		private RangeLayout TextClippingContainerLayout { get; } = new RangeLayout();
		private RangeLayout EmphasizedTextClippingContainerLayout { get; } = new RangeLayout();
		private CanvasDrawing<FilledStyle> TextClippingContainer { get; }
		private CanvasDrawing<FilledStyle> EmphasizedTextClippingContainer { get; }
		private FilledStyle BackgroundStyle { get; }
		private FilledStyle EmphasizedBackgroundStyle { get; }
		/// <summary>
		/// Animates the Y of TextContainer's layout; UpdateText reads its value at the timeline
		/// position right after rebuilding the frames.
		/// </summary>
		private IPropertyAnimation<PositionedLayout, IBoxed<float>> ScrollAnimation { get; }
		/// <summary>
		/// LineMetrics, DigitWidth and PageLineSeparatorWidth are stored by GetLineMetrics after
		/// measuring; null or zero means not measured yet, the state TextStyle_Changed returns all
		/// four to.
		/// </summary>
		private TextMetrics LineMetrics { get; set; }
		private float DigitWidth { get; set; }
		private float PageLineSeparatorWidth { get; set; }
		private float MaxLineWidth { get; set; }
		private ScrollingTextContainer EmphasizedTextContainer { get; }

		public ScrollingTextContainer TextContainer { get; }
		public float TextWidth { get; private set; }
		public ObservableList<ScrollingTextRange> Ranges { get; } = new();
		public ScrollingTextSettings Settings { get; } = new();

		/// <summary>
		/// Forwards to the scroll animation, so the timeline assigned here is what the text scrolls
		/// with.
		/// </summary>
		public ITimeline Timeline
		{
			get => ScrollAnimation.Timeline;
			set => ScrollAnimation.Timeline = value;
		}

		public new ICanvasContext CanvasContext => base.CanvasContext;

		public ScrollingTextDrawing(ICanvasContext canvasContext) : base(canvasContext)
		{
			// Runs before any handler below is attached, so it triggers none of them.
			Settings.SetDefaults();

			CanUserPan = false;
			CanUserDrag = false;

			// The normal layer; the emphasized layer below has a higher ZIndex and starts hidden
			// until UpdateParts finds a nonzero emphasized height.
			TextClippingContainer = new DrawingContainer(canvasContext)
			{
				ZIndex = 30,
				Layout = TextClippingContainerLayout
			};

			TextContainer = new ScrollingTextContainer(canvasContext);
			TextClippingContainer.Children.Add(TextContainer);
			Children.Add(TextClippingContainer);

			EmphasizedTextClippingContainer = new DrawingContainer(canvasContext)
			{
				IsVisible = false,
				ZIndex = 40,
				Layout = EmphasizedTextClippingContainerLayout
			};

			EmphasizedTextContainer = new ScrollingTextContainer(canvasContext);
			EmphasizedTextClippingContainer.Children.Add(EmphasizedTextContainer);
			Children.Add(EmphasizedTextClippingContainer);

			// Each clipping container's style is kept so UpdateParts can later assign the
			// configured background fills to it.
			BackgroundStyle = TextClippingContainer.Style;
			EmphasizedBackgroundStyle = EmphasizedTextClippingContainer.Style;

			// The animation drives only TextContainer's layout; the emphasized container follows
			// it through OnTextContainerLayoutChanged.
			ScrollAnimation = PropertyAnimation.Create<PositionedLayout, IBoxed<float>>(AnimatableProperty.PositionedLayoutY);
			ScrollAnimation.Target = TextContainer.Layout;

			// Every move of the text container, whether from the animation or from UpdateText,
			// reaches OnTextContainerLayoutChanged.
			TextContainer.Layout.Changed += TextContainerLayout_Changed;
			RenderStateChanged += ScrollingText_RenderStateChanged;
			Ranges.ItemsChanged += Ranges_ItemsChanged;
			// A change to the text style clears the cached metrics, so they are measured again.
			Settings.TextStyle.Changed += TextStyle_Changed;
		}

		public override Extent GetForegroundBounds()
		{
			return Transforms.LayoutBounds;
		}

		/// <summary>
		/// Laid out as soon as a canvas is bound, since UpdateText does nothing without Canvas.
		/// </summary>
		protected override void BindCanvas(Canvas canvas)
		{
			base.BindCanvas(canvas);
			UpdateParts();
		}

		protected override Layout CreateDefaultLayout()
		{
			return new RangeLayout();
		}

		/// <summary>
		/// Only the canvas context carries over; the copy starts with empty Ranges and default
		/// settings.
		/// </summary>
		public override CanvasDrawing CloneEmpty()
		{
			return new ScrollingTextDrawing(CanvasContext);
		}

		public TextMetrics GetLineMetrics(ICanvasContext canvasContext)
		{
			GetLineMetrics(canvasContext, out var lineMetrics, out _, out _, out _);
			return lineMetrics;
		}

		/// <summary>
		/// Returns stored measurements, measuring whatever is still null or zero with the current
		/// text format. Widths of page and line numbers are counted in widths of the digit 8, and
		/// the page:line separator is measured as a colon.
		/// </summary>
		protected void GetLineMetrics(ICanvasContext canvasContext, out TextMetrics lineMetrics, out float digitWidth, out float pgLnSeparatorWidth, out float maxLineWidth)
		{
			var textStyle = Settings.TextStyle;
			lineMetrics = LineMetrics;
			digitWidth = DigitWidth;
			pgLnSeparatorWidth = PageLineSeparatorWidth;
			maxLineWidth = MaxLineWidth;

			if (lineMetrics == null)
			{
				// The line height is measured on a fixed sample string, not on the transcript
				// text, so it does not depend on which lines are present.
				string testStr = @"ABCDEFGHIJKLMNOPQRSTUVWXYZ-abcdefghijklmnopqrstuvwxyz-1234567890";
				lineMetrics = canvasContext.MediaProvider.GetTextMetrics(testStr, textStyle.Format);
			}

			lineMetrics = LineMetrics = lineMetrics;

			if (digitWidth == 0f)
			{
				string digitString = @"8";
				var digitMetrics = canvasContext.MediaProvider.GetTextMetrics(digitString, textStyle.Format);
				digitWidth = DigitWidth = digitMetrics.NaturalSize.Width;
			}

			if (pgLnSeparatorWidth == 0f)
			{
				string pgLnSepString = @":";
				var sepMetrics = canvasContext.MediaProvider.GetTextMetrics(pgLnSepString, textStyle.Format);
				pgLnSeparatorWidth = PageLineSeparatorWidth = sepMetrics.NaturalSize.Width;
			}

			// The widest line is estimated, not fully measured: lines are ranked by character
			// count of their page:line label plus prefixed text, and only the top ten are
			// measured. When a speaker outdent is set and any line has a speaker caption,
			// captioned lines are left out of the ranking and the outdent is added to every
			// measured width.
			if (maxLineWidth == 0f)
			{
				const int linesToCheck = 10;

				var allLines = Ranges
					.SelectMany(r => r.Lines)
					.ToList();

				bool hasSpeakerCaptions = Settings.SpeakerOutdent > 0f && allLines.Any(l => l.HasSpeakerCaption());

				var longestLines = allLines
					.Where(l => !hasSpeakerCaptions || !l.HasSpeakerCaption())
					.OrderByDescending(
						l => l.PageLine.ToString().Length + l.PrefixedText.Length
					)
					.Take(linesToCheck)
					.ToList();

				// Largest page number across ranges, taken from each range's last line; an empty
				// range counts as page 1, as does an empty Ranges.
				int maxPage = Ranges
					.Select(r => r.Lines.LastOrDefault()?.Page ?? 1)
					.DefaultIfEmpty(1)
					.Max();

				foreach (var line in longestLines)
				{
					float lineWidth = canvasContext.MediaProvider.GetTextMetrics(line.PrefixedText, textStyle.Format).NaturalSize.Width;

					if (hasSpeakerCaptions)
						lineWidth += Settings.SpeakerOutdent;

					// Page numbers are right-aligned to the widest page, and the line number gets
					// two digit widths. Example: digit width 10, highest page 123, line on page 7:
					// back margin 30 - 10 = 20, page digits 10, line number 20, so the width is 50
					// plus the separator, gap and text widths.
					if (Settings.IncludePageLines)
					{
						float lineNumSpace = 2 * digitWidth;
						float pageDigitWidth = line.Page.CountDigits() * digitWidth;
						float pageBackMarginWidth = maxPage.CountDigits() * digitWidth - pageDigitWidth;
						var pageLine = line.PageLine.ToString();
						float pgLnGapWidth = Settings.PageLineGapWidth;
						lineWidth = (pageBackMarginWidth) + pageDigitWidth + pgLnSeparatorWidth + lineNumSpace + pgLnGapWidth + lineWidth;
					}

					if (lineWidth > maxLineWidth)
						maxLineWidth = lineWidth;
				}
			}
		}

		/// <summary>
		/// Any shape change lays out the clipping layers and visible lines again.
		/// </summary>
		protected override void OnShapeChanging()
		{
			base.OnShapeChanging();
			UpdateParts();
		}

		protected override void OnTransformChanged(LayoutTransformChanges changes)
		{
			UpdateParts();
			base.OnTransformChanged(changes);
		}

		/// <summary>
		/// Sizes both clipping layers to LineCount rows at the current width, places the emphasized
		/// band mask, applies background fills and the drawing's Shape, then calls UpdateText. It
		/// returns with nothing changed when there is no canvas context, no range or a zero width,
		/// and when another call is already in progress.
		/// </summary>
		private void UpdateParts()
		{
			// Set only by the call that claimed _isUpdatingParts, so the finally block clears the
			// flag for that call and not for a nested one that returned early.
			bool ownsFlag = false;
			try
			{
				var canvasContext = CanvasContext;

				if (canvasContext is null || Ranges.Count == 0)
					return;

				using (TimedLocker.Lock(SyncLock, false, nameof(UpdateParts)))
				{
					if (_isUpdatingParts)
						return;

					_isUpdatingParts = true;
					ownsFlag = true;
				}

				using(TextContainer.Layout.BeginNotifySuspensionScope(propagate: true))
				{
					var padding = Settings.Padding;
					var fullWidth = TextClippingContainerLayout.Range.FullSize.Width;
					var textWidth = fullWidth;

					// The clipping layout has no width yet, so there is nothing to lay out.
					if (textWidth == 0f)
						return;

					var lineMetrics = GetLineMetrics(canvasContext);
					float lineHeight = lineMetrics.NaturalLineHeight * LineSpacing;

					float lineCount = Settings.LineCount;
					float textHeight = lineHeight * lineCount;

					var emphLineCount = Settings.EmphasizedLineCount;
					float emphTextHeight = lineHeight * emphLineCount;

					// Centers the emphasized band of emphLineCount rows inside LineCount rows,
					// with a half-row correction when the two counts differ in parity. Examples: 5
					// rows with 1 emphasized give an offset of 2 rows; 4 and 1 give 1.5 + 0.5 = 2
					// rows; 5 and 2 give 1.5 - 0.5 = 1 row.
					if (emphTextHeight > 0f)
					{
						EmphasizedTextClippingContainer.IsVisible = true;

						float emphIfB = lineHeight * ((lineCount - emphLineCount) / 2);
						if ((lineCount % 2 == 1 && emphLineCount % 2 == 0) || (lineCount % 2 == 0 && emphLineCount % 2 == 1))
						{
							emphIfB += emphLineCount == 1 ? (lineHeight / 2f) : (-lineHeight / 2f);
						}

						var emphB = new Extent(0f, emphIfB, fullWidth, emphTextHeight);
						var emphSize = new Size(textWidth, textHeight);
						// The mask limits the emphasized layer to that band, so only those rows
						// show the emphasized copy.
						EmphasizedTextClippingContainer.Mask = new Rectangle(emphB);
					}

					var textBounds = new Extent(0f, 0f, fullWidth, textHeight);
					var textSize = new Size(textWidth, textHeight);

					// Both layers get identical bounds so the emphasized copy lines up row for row
					// over the normal text.
					TextClippingContainerLayout.Range.SetBounds(textBounds, textSize);
					EmphasizedTextClippingContainerLayout.Range.SetBounds(textBounds, textSize);

					// A fill is assigned only when it is set and differs from the current one;
					// otherwise the style is left untouched.
					var backgroundFill = Settings.EmphasizedBackgroundFill;
					if (backgroundFill is not null && !(backgroundFill.IsEquivalent(EmphasizedBackgroundStyle.Fill)))
					{
						EmphasizedBackgroundStyle.Fill = backgroundFill;
					}

					backgroundFill = Settings.BackgroundFill;
					if (backgroundFill is not null && !(backgroundFill.IsEquivalent(BackgroundStyle.Fill)))
					{
						BackgroundStyle.Fill = backgroundFill;
					}

					// The shape is replaced only when it is not a rectangle matching the layout
					// bounds.
					if (Shape is not Rectangle r || !r.Bounds.IsEquivalent(Transforms.LayoutBounds))
					{
						Shape = new Rectangle(Transforms.LayoutBounds);
					}

					UpdateText();
				}
			}
			finally
			{
				if (ownsFlag)
				{
					using (TimedLocker.Lock(SyncLock, false, nameof(UpdateParts)))
					{
						_isUpdatingParts = false;
					}
				}
			}
		}

		/// <summary>
		/// Makes the two container lists match the ranges. It drops containers whose range is gone
		/// and creates one for each range that lacks it, the emphasized one only when
		/// EmphasizedLineCount is above zero. It works on lists copied from the containers'
		/// children, which UpdateText writes back. Returns true if anything was added or removed,
		/// which tells UpdateText to rebuild keyframes.
		/// </summary>
		private bool SyncTextContainers(IReadOnlyArray<ScrollingTextRange> ranges, List<ScrollingTextRangeContainer> normalContainers, List<ScrollingTextRangeContainer> emphasizedContainers, ICanvasContext canvasContext)
		{
			bool retVal = false;

			if (!_isRangesSynched)
			{
				GetLineMetrics(canvasContext, out var lineMetrics, out float digitWidth, out float pgLnSepWidth, out float maxLineWidth);
				float naturalHeight = lineMetrics.NaturalLineHeight;
				float lineHeight = naturalHeight * LineSpacing;
				var layoutSize = new Size(Transforms.LayoutSize.Width, lineHeight);

				float containerWidth = TextClippingContainerLayout.Range.FullSize.Width;
				float padLeft = Settings.Padding.Left;

				// Text is centered when the layer is wider than the text. The text width is the
				// measured maximum raised to Constants.TranscriptLineWidthDefault if smaller, then
				// capped at the layer width. Example: layer 800 and width 500 give a left pad of
				// at least 150. A layer no wider than that width gets no left pad at all, even if
				// Padding.Left is set.
				float clampedWidth = Math.Min(containerWidth, Math.Max(maxLineWidth, Constants.TranscriptLineWidthDefault));
				padLeft = containerWidth > clampedWidth
					? Math.Max(padLeft, (containerWidth - clampedWidth) / 2f)
					: 0f;

				// Glyphs sit in the middle of the spaced row: natural height 20 with spacing 1.5
				// gives rows of 30 and an origin Y of 5.
				var origin = new Point(padLeft, (lineHeight - naturalHeight) / 2f);

				// Set before the work, so later calls skip it until Ranges changes again.
				_isRangesSynched = true;

				if (0 < normalContainers.RemoveAll(r => !ranges.Contains(r.Range)))
				{
					retVal = true;
				}

				if (0 < emphasizedContainers.RemoveAll(r => !ranges.Contains(r.Range)))
				{
					retVal = true;
				}

				foreach (var r in ranges)
				{
					if (!normalContainers.Any(c => c.Range == r))
					{
						var normalTextStyle = Settings.TextStyle;

						// With highlighter colors on, the normal text takes the highlighter color
						// on a cloned style, so the shared TextStyle keeps its fill.
						if (Settings.UseHighlighterColor && r.Highlighter is { } highlighter)
						{
							normalTextStyle = (TextStyle)normalTextStyle.Clone(true);
							normalTextStyle.Fill = new SolidColorBrush(highlighter.Color);
						}
						
						var normalRange = new ScrollingTextRangeContainer(
							r,
							normalTextStyle,
							Settings.IncludePageLines,
							layoutSize,
							origin,
							digitWidth,
							pgLnSepWidth,
							Settings.PageLineGapWidth,
							Settings.SpeakerOutdent,
							canvasContext
						);

						normalContainers.Add(normalRange);
						retVal = true;
					}

					if (Settings.EmphasizedLineCount > 0 && !emphasizedContainers.Any(c => c.Range == r))
					{
						var emphasizedTextStyle = Settings.EmphasizedTextStyle;
						Brush emphasizedBackgroundFill = null;

						// In the emphasized copy the colors swap: black text over a
						// highlighter-colored background. Without a highlighter the container's
						// background fill is set to null.
						if (Settings.UseHighlighterColor && r.Highlighter is { } highlighter)
						{
							emphasizedTextStyle = (TextStyle)emphasizedTextStyle.Clone(true);
							emphasizedTextStyle.Fill = new SolidColorBrush("#000");
							emphasizedBackgroundFill = new SolidColorBrush(highlighter.Color);
						}
						
						var emphasizedRange = new ScrollingTextRangeContainer(
							r,
							emphasizedTextStyle,
							Settings.IncludePageLines,
							layoutSize,
							origin,
							digitWidth,
							pgLnSepWidth,
							Settings.PageLineGapWidth,
							Settings.SpeakerOutdent,
							canvasContext
						);

						emphasizedRange.Style.Fill = emphasizedBackgroundFill;
						emphasizedContainers.Add(emphasizedRange);
						retVal = true;
					}
				}

				if (retVal)
				{
					// Containers are ordered by start time, then scene display order. Stacking and
					// keyframes depend on this order, and both lists are sorted the same way.
					normalContainers.Sort(SortContainers);
					emphasizedContainers.Sort(SortContainers);
				}
			}
			return retVal;
		}

		/// <summary>
		/// Orders by range begin time, then by scene display order; at the same time, a range
		/// without a scene sorts before one with a scene.
		/// </summary>
		private static int SortContainers(ScrollingTextRangeContainer x, ScrollingTextRangeContainer y)
		{
			int retVal = TimeSpan.Compare(x.Range.TimeRange.Begin, y.Range.TimeRange.Begin);
			if (retVal != 0)
				return retVal;

			retVal = Comparer<int?>.Default.Compare(x.Range.Scene?.DisplayOrder, y.Range.Scene?.DisplayOrder);
			if (retVal != 0)
				return retVal;

			return 0;
		}

		/// <summary>
		/// Stacks the containers vertically in list order and builds the scroll keyframes. The
		/// scroll value starts at minus the height of the ranges listed before the first range
		/// marked UseForKeyFrames. An offset for the current line position is added. It then drops
		/// by one row height per line of each keyframe range, moving the text up a row per line.
		/// </summary>
		private void RebuildKeyframes(IReadOnlyArray<ScrollingTextRange> ranges, List<ScrollingTextRangeContainer> normalContainers, List<ScrollingTextRangeContainer> emphasizedContainers, ICanvasContext canvasContext)
		{
			float lineHeight = GetLineMetrics(canvasContext).NaturalLineHeight * LineSpacing;

			double offset = Settings.LineTransitionDuration.TotalMilliseconds;
			double offsetB = Settings.LineTransitionOffset.TotalMilliseconds;
			EasingFunction easing = Easing.Linear;

			var firstRange = ranges.FirstOrDefault(r => r.UseForKeyFrames);
			int firstRangeIndex = ReadOnlyArray.IndexOf(ranges, firstRange);
			var takenRangeHeight = -ranges.Take(firstRangeIndex).ToReadOnly().Sum(r => r.Lines.Count) * lineHeight;

			// Without smooth scrolling both offsets are zero and easing is None, so each line's
			// frames fall on its exact start and stop times.
			if (!Settings.UseSmoothScrolling)
			{
				offset = offsetB = 0;
				easing = Easing.None;
			}

			// Middle puts the current line on the middle row: 5 rows of 30 give 75 - 15 = 60, the
			// top of row index 2; 4 rows give 60, also the top of row index 2.
			if (Settings.CurrentLinePosition == ScrollingTextCurrentLinePosition.Middle)
			{
				takenRangeHeight += Settings.LineCount % 2 == 0
					? (lineHeight * Settings.LineCount / 2)
					: (lineHeight * Settings.LineCount / 2) - (lineHeight / 2);
			}
			else if (Settings.CurrentLinePosition == ScrollingTextCurrentLinePosition.Top)
			{
				takenRangeHeight += 64f;
			}

			bool hasFirstRange = firstRange != null;
			List<AnimatablePropertyKeyFrame<PositionedLayout, IBoxed<float>>> keyFrames = null;


			// With a keyframe range, the position holds its starting value from time zero until
			// that range begins. Without one, the frames are replaced by a single frame at time
			// zero, so the text does not scroll.
			if (hasFirstRange)
			{
				keyFrames =
				[
					ScrollAnimation.CreateKeyFrame<float>(takenRangeHeight, TimeSpan.Zero),
					ScrollAnimation.CreateKeyFrame<float>(takenRangeHeight, firstRange.TimeRange.Begin),
				];
			}
			else
			{
				ScrollAnimation.KeyFrames.Clear();
				ScrollAnimation.AddKeyFrame<float>(takenRangeHeight, TimeSpan.Zero);
			}


			float textContainerHeight = 0;

			for (int i = 0; i < normalContainers.Count; i++)
			{
				var r = normalContainers[i];
				// The emphasized container is matched to the normal one by range.
				var emphR = emphasizedContainers.FirstOrDefault(c => c.Range == r.Range);

				ScrollingTextRange range = r.Range;

				// Each container sits directly below the previous one; its emphasized twin, found
				// by range, gets the same Y.
				r.Layout.Y = textContainerHeight;

				if (emphR != null)
				{
					emphR.Layout.Y = textContainerHeight;
				}

				textContainerHeight += (range.Lines.Count * lineHeight);

				if (range.UseForKeyFrames)
				{
					for (int j = 0; j < range.Lines.Count; j++)
					{
						var line = range.Lines[j];

						// Each line yields two frames with the same Y: one at its start plus the
						// transition duration, one 1 ms before its stop. Both are moved earlier by
						// the transition offset. The first is clamped to no earlier than the start
						// and to before the second. Example: start 1000, stop 3000, duration 300,
						// offset 100 give 1200 and 2899; with duration 2500 the first becomes
						// 2998, then 2898.
						double keyTimeB = line.VideoStartTime.TotalMilliseconds + offset;
						double keyTimeE = line.VideoStopTime.TotalMilliseconds - 1;

						if (keyTimeB < line.VideoStartTime.TotalMilliseconds)
							keyTimeB = line.VideoStartTime.TotalMilliseconds;
						else if (keyTimeB >= keyTimeE)
							keyTimeB = keyTimeE - 1;

						float yVal = takenRangeHeight;

						keyTimeB -= offsetB;
						keyTimeE -= offsetB;
						if (hasFirstRange)
						{
							// Only the first frame carries the easing; the pair keeps the position
							// constant between the two times.
							keyFrames.Add(ScrollAnimation.CreateKeyFrame<float>(yVal, TimeSpan.FromMilliseconds(keyTimeB), easing));
							keyFrames.Add(ScrollAnimation.CreateKeyFrame<float>(yVal, TimeSpan.FromMilliseconds(keyTimeE)));
						}

						takenRangeHeight -= lineHeight;
					}
				}
			}

			// All frames replace the old ones in one call after the loop.
			if (hasFirstRange)
				ScrollAnimation.KeyFrames.SetItems(keyFrames.AsReadOnlyArray());
		}

		/// <summary>
		/// Only line drawings inside the visible window stay attached to their range container. The
		/// window runs from -Y to -Y plus LineCount rows, in container coordinates. Example: Y =
		/// -300, rows of 30 and 5 lines give a window from 300 to 450.
		/// </summary>
		private void SyncTextDrawings(List<ScrollingTextRangeContainer> normalContainers, List<ScrollingTextRangeContainer> emphasizedContainers, ICanvasContext canvasContext)
		{
			const int pad = 10;

			float lineHeight = GetLineMetrics(canvasContext).NaturalLineHeight * LineSpacing;
			float lineCount = Settings.LineCount;

			float textHeight = lineHeight * lineCount;
			var textBounds = new Range(-TextContainer.Layout.Y, -TextContainer.Layout.Y + textHeight);

			var addDrawings = new List<TextDrawing>();
			var remDrawings = new List<TextDrawing>();

			for (int i = 0; i < normalContainers.Count; i++)
			{
				var r = normalContainers[i];
				var emphR = emphasizedContainers.FirstOrDefault(c => c.Range == r.Range);

				float rH = lineHeight * r.Range.Lines.Count;
				float rEmphH = lineHeight * (emphR?.Range.Lines.Count ?? 0);

				bool isR = r.Layout.Y + rH >= textBounds.Begin && r.Layout.Y < textBounds.End;
				bool isEmphR = emphR != null && emphR.Layout.Y + rEmphH >= textBounds.Begin && emphR.Layout.Y < textBounds.End;

				// A container wholly outside the window loses all its line drawings.
				if (!isR)
					r.Children.Clear();

				if (!isEmphR)
					emphR?.Children.Clear();

				if (isR || isEmphR)
				{
					if (isR)
					{
						addDrawings.Clear();
						remDrawings.Clear();

						// Candidates are fetched with a 10-unit margin on each side, then each is
						// tested against the exact window. Newly visible drawings are attached and
						// those no longer visible are detached.
						var bounds = new Range(textBounds.Begin - pad, textBounds.End + pad);

						foreach (var d in r.GetDrawings(bounds))
						{
							var dLayout = (PositionedLayout)d.Layout;
							float yVal = r.Layout.Y + dLayout.Y;
							// A normal line counts as visible if its row, extended by 10 more
							// units, overlaps the window; the emphasized copy below uses the plain
							// row height.
							var yBounds = new Range(yVal, yVal + lineHeight + 10);
							d.IsVisible = yBounds.Overlaps(textBounds);

							if (d.IsVisible && d.Parent != r)
								addDrawings.Add(d);
							else if (!d.IsVisible && d.Parent == r)
								remDrawings.Add(d);
						}

						r.Children.AddRange(addDrawings.AsReadOnlyArray());
						r.Children.RemoveRange(remDrawings.AsReadOnlyArray());
					}

					if (isEmphR)
					{
						addDrawings.Clear();
						remDrawings.Clear();

						var bounds = new Range(textBounds.Begin - pad, textBounds.End + pad);

						foreach (var d in emphR.GetDrawings(bounds))
						{
							var dLayout = (PositionedLayout)d.Layout;
							float yVal = emphR.Layout.Y + dLayout.Y;
							var yBounds = new Range(yVal, yVal + lineHeight);
							d.IsVisible = yBounds.Overlaps(textBounds);

							if (d.IsVisible && d.Parent != emphR)
								addDrawings.Add(d);
							else if (!d.IsVisible && d.Parent == emphR)
								remDrawings.Add(d);
						}

						emphR.Children.AddRange(addDrawings.AsReadOnlyArray());
						emphR.Children.RemoveRange(remDrawings.AsReadOnlyArray());
					}
				}
			}
		}

		/// <summary>
		/// Runs under SyncLock. It syncs containers on copied child lists and rebuilds keyframes
		/// when containers changed. It then syncs visible drawings and writes each list back only
		/// if it differs in sequence from the current children.
		/// </summary>
		private void UpdateText()
		{
			using (TimedLocker.Lock(SyncLock, false, nameof(UpdateText)))
			{
				var canvasContext = Canvas?.CanvasContext;

				var ranges = Ranges.ReadOnly;
				if (canvasContext is null)
					return;

				var normalContainers = TextContainer.Children.OfType<ScrollingTextRangeContainer>().ToList();
				var emphasizedContainers = EmphasizedTextContainer.Children.OfType<ScrollingTextRangeContainer>().ToList();

				if (SyncTextContainers(ranges, normalContainers, emphasizedContainers, canvasContext))
				{
					RebuildKeyframes(ranges, normalContainers, emphasizedContainers, canvasContext);

					// After new keyframes, the container jumps straight to the value at the
					// current timeline position. The UpdateParts this triggers returns at once
					// when another UpdateParts is already running.
					if (ScrollAnimation.TryGetInterpolatedValue(Timeline.Position, out var time))
					{
						TextContainer.Layout.Y = time.Value;
						OnTextContainerLayoutChanged();
					}
				}

				SyncTextDrawings(normalContainers, emphasizedContainers, canvasContext);

				if (!TextContainer.Children.IsSequenceEquivalent(normalContainers.AsReadOnlyArray()))
				{
					TextContainer.Children.SetItems(normalContainers.AsReadOnlyArray());
				}

				if (!EmphasizedTextContainer.Children.IsSequenceEquivalent(emphasizedContainers.AsReadOnlyArray()))
				{
					EmphasizedTextContainer.Children.SetItems(emphasizedContainers.AsReadOnlyArray());
				}
			}
		}

		/// <summary>
		/// Keeps the emphasized layer at the same Y as the normal one whenever an emphasized band
		/// is configured. It then lays out the parts again so the visible lines follow the scroll.
		/// </summary>
		private void OnTextContainerLayoutChanged()
		{
			float textY = TextContainer.Layout.Y;

			if (CanvasContext is { } canvasContext && Settings.EmphasizedLineCount > 0)
			{
				float lineHeight = GetLineMetrics(canvasContext).NaturalLineHeight * LineSpacing;
				float emphIfB = lineHeight * (Settings.LineCount - Settings.EmphasizedLineCount) / 2;
				if (Settings.LineCount % 2 != Settings.EmphasizedLineCount % 2)
					emphIfB += Settings.EmphasizedLineCount == 1 ? (lineHeight / 2f) : (-lineHeight / 2f);
				EmphasizedTextContainer.Layout.Y = textY;
			}

			UpdateParts();
		}

		private void TextContainerLayout_Changed(object sender, EventArgs e)
		{
			OnTextContainerLayoutChanged();
		}

		void ScrollingText_RenderStateChanged(object sender, ValueChangeEventArgs<RenderState> e)
		{
			// Once rendered, transforms are updated on the thread pool; the task is not awaited.
			if (e.Value == RenderState.Rendered)
			{
				_ = Task.Run(UpdateTransforms);
			}
		}

		/// <summary>
		/// Any change to Ranges marks the containers stale, so this UpdateText rebuilds containers
		/// and keyframes.
		/// </summary>
		private void Ranges_ItemsChanged(object sender, CollectionChangeEventArgs<ScrollingTextRange> e)
		{
			_isRangesSynched = false;
			UpdateText();
		}

		/// <summary>
		/// Clearing the stored values makes the next GetLineMetrics measure again with the new
		/// format; containers already built are not rebuilt by this handler.
		/// </summary>
		private void TextStyle_Changed(object sender, EventArgs e)
		{
			LineMetrics = null;
			DigitWidth = PageLineSeparatorWidth = MaxLineWidth = 0.0F;
		}
	}
}
