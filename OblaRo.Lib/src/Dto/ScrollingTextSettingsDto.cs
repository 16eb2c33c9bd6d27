/*
 * Converts ScrollingTextSettings to and from an XML-friendly form in which each scalar setting is
 * wrapped in a ValueDto, so each can be present or absent on its own. The constructor captures the
 * settings from a live object. CopyTo writes back only those that carry a value and leaves every
 * other property of the destination as it was. Durations travel as seconds, brushes as BrushDto
 * and the two text styles as StyleDto.
 */
using System;
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Dto
{
    [XmlType("ScrollingTextSettings")]
    public class ScrollingTextSettingsDto : DataTransferObject<ScrollingTextSettings>
    {
        public ScrollingTextSettingsDto()
        { }

        /// <summary>
        /// The two TimeSpans are stored as their total seconds, so a duration of 1500 milliseconds
        /// is written as 1.5.
        /// </summary>
        public ScrollingTextSettingsDto(ScrollingTextSettings s)
        {
            LineTransitionDuration = Create(s.LineTransitionDuration.TotalSeconds);
            LineTransitionOffset = Create(s.LineTransitionOffset.TotalSeconds);
            UseSmoothScrolling = Create(s.UseSmoothScrolling);
            IsVisible = Create(s.IsVisible);
            IncludePageLines = Create(s.IncludePageLines);
            LineSpacing = Create<float>(s.LineSpacing);
            LineCount = Create<int>(s.LineCount);
            EmphasizedLineCount = Create<int>(s.EmphasizedLineCount);
            Padding = Create<Thickness>(s.Padding);
            TextStyle = new StyleDto(s.TextStyle);
            EmphasizedTextStyle = new StyleDto(s.EmphasizedTextStyle);
            // A missing brush stays null instead of becoming an empty BrushDto, so the property is
            // left out of the serialized form.
            BackgroundFill = s.BackgroundFill == null ? null : new BrushDto(s.BackgroundFill);
            EmphasizedBackgroundFill = s.EmphasizedBackgroundFill == null ? null : new BrushDto(s.EmphasizedBackgroundFill);
            ShowAdjacentDesignationText = Create(s.ShowAdjacentDesignationText);
            PageLineGapWidth = Create<float>(s.PageLineGapWidth);
            UseHighlighterColor = Create<bool>(s.UseHighlighterColor);
            ScrollingTextStepSize = Create<float>(s.ScrollingTextStepSize);
            SpeakerOutdent = Create(s.SpeakerOutdent);
        }

        /// <summary>
        /// Applies only the settings present in this DTO, so a document that holds just LineCount
        /// changes the line count and nothing else. Brushes are built fresh through TryCreate. The
        /// two text styles are merged into the destination's existing style objects instead of
        /// replacing them.
        /// </summary>
        public override void CopyTo(ScrollingTextSettings destination, bool deepCopy = false)
        {
            if (SpeakerOutdent.TryGetValue(out var speakerOutdent))
                destination.SpeakerOutdent = speakerOutdent;

            if (UseHighlighterColor.TryGetValue(out var useHighlighterColor))
                destination.UseHighlighterColor = useHighlighterColor;

            if (PageLineGapWidth.TryGetValue(out var pageLineGapWidth))
                destination.PageLineGapWidth = pageLineGapWidth;

            if (Padding.TryGetValue(out var padding))
                destination.Padding = padding;

            if (ShowAdjacentDesignationText.TryGetValue(out var showAdjacentDesignationText))
                destination.ShowAdjacentDesignationText = showAdjacentDesignationText;

            // Seconds are turned back into a TimeSpan, so a stored 0.25 becomes 250 milliseconds.
            if (LineTransitionDuration.TryGetValue(out var lineTransitionDuration))
                destination.LineTransitionDuration = TimeSpan.FromSeconds(lineTransitionDuration);

            if (LineTransitionOffset.TryGetValue(out var lineTransitionOffset))
                destination.LineTransitionOffset = TimeSpan.FromSeconds(lineTransitionOffset);

            if (LineSpacing.TryGetValue(out var lineSpacing))
                destination.LineSpacing = lineSpacing;

            if (LineCount.TryGetValue(out var lineCount))
                destination.LineCount = lineCount;

            if (EmphasizedLineCount.TryGetValue(out var emphasizedLineCount))
                destination.EmphasizedLineCount = emphasizedLineCount;

            if (IsVisible.TryGetValue(out var isVisible))
                destination.IsVisible = isVisible;

            if (UseSmoothScrolling.TryGetValue(out var useSmoothScrolling))
                destination.UseSmoothScrolling = useSmoothScrolling;

            if (IncludePageLines.TryGetValue(out var includePageLines))
                destination.IncludePageLines = includePageLines;

            if (BackgroundFill.TryCreate(out Brush backgroundFill))
                destination.BackgroundFill = backgroundFill;

            if (EmphasizedBackgroundFill.TryCreate(out Brush emphasizedBackgroundFill))
                destination.EmphasizedBackgroundFill = emphasizedBackgroundFill;

            if (ScrollingTextStepSize.TryGetValue(out var scrollingTextStepSize))
                destination.ScrollingTextStepSize = scrollingTextStepSize;

            // Skipped when the style was not in the data. When it is present,
            // destination.TextStyle and EmphasizedTextStyle must already exist so there is
            // something to merge into.
            TextStyle?.CopyTo(destination.TextStyle);
            EmphasizedTextStyle?.CopyTo(destination.EmphasizedTextStyle);
        }

        /// <summary>
        /// None of these properties has an XML attribute, so each is serialized as an element named
        /// after the property.
        /// </summary>
        public BrushDto EmphasizedBackgroundFill { get; set; }
        public BrushDto BackgroundFill { get; set; }
        public StyleDto EmphasizedTextStyle { get; set; }
        public StyleDto TextStyle { get; set; }
        public StyleDto MaskStyle { get; set; }
        public ValueDto<Thickness> Padding { get; set; }
        public ValueDto<double> LineTransitionDuration { get; set; }
        public ValueDto<double> LineTransitionOffset { get; set; }
        public ValueDto<float> LineSpacing { get; set; }
        public ValueDto<int> LineCount { get; set; }
        public ValueDto<int> EmphasizedLineCount { get; set; }
        public ValueDto<bool> UseSmoothScrolling { get; set; }
        public ValueDto<bool> IsVisible { get; set; }
        public ValueDto<bool> UseHighlighterColor { get; set; }
        public ValueDto<bool> IncludePageLines { get; set; }
        public ValueDto<bool> ShowAdjacentDesignationText { get; set; }
        public ValueDto<float> ScrollingTextStepSize { get; set; }
        public ValueDto<float> PageLineGapWidth { get; set; }
        public ValueDto<float> SpeakerOutdent { get; set; }
    }
}
