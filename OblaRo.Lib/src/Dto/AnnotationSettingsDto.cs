/*
 * Carries annotation tool settings in an XML-serializable form, holding every kind's members in
 * one flat class so that the shared members (stroke, fill, blend mode, opacity) use the same XML
 * elements for every kind. Each typed constructor copies only the members its settings kind has,
 * so the other properties stay null. CopyTo goes the other way: it tests the destination against
 * each settings type and runs every matching helper. Each helper assigns a value only when the DTO
 * reports one through TryGetValue or TryCreate. Option arrays are rebuilt with a setter and an
 * equivalence test bound to the destination, then installed with SetOptions.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.Settings;
using System;
using System.Linq;
using System.Xml.Serialization;

namespace OblaRo.Dto
{
    /// <summary>
    /// Serialized under the element name AnnotationSettings instead of the class name, so the XML
    /// name does not depend on the type name.
    /// </summary>
    [XmlType("AnnotationSettings")]
    public class AnnotationSettingsDto : CreateableDto<AnnotationSettings>, ICanCreate<ExhibitStickerSettings>
    {
        #region Constructors
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create instances while
        /// reading; every property then starts null until the XML fills it.
        /// </summary>
        public AnnotationSettingsDto()
        {
        }

        /// <summary>
        /// Builds the exhibit sticker form: sticker geometry, label fields, fill and stroke. Each
        /// field is wrapped in its own ExhibitLabelFieldDto so that it serializes as a nested
        /// element.
        /// </summary>
        public AnnotationSettingsDto(ExhibitStickerSettings opts)
        {
            RoundedCornerRadius = Dto.Create(opts.RoundedCornerRadius);
            Size = Dto.Create(opts.Size);
            Scale = Dto.Create(opts.Scale);
            Fields = opts.Fields.SelectToArray(c => new ExhibitLabelFieldDto(c));

            FillColor = Dto.Create(opts.FillColor);
            FillPattern = Dto.Create(opts.FillPattern);
            // Each fill pattern option keeps its display name, and its brush is wrapped in a
            // BrushDto; CopyToFilled reverses this pairing with TryCreateEach.
            FillPatternOptions = opts.FillPatternOptions.GetOptions().Select(o => new OptionDto<BrushDto>(o.Name, new BrushDto(o.Value))).ToArray();

            StrokeColor = Dto.Create(opts.StrokeColor);
            StrokePattern = Dto.Create(opts.StrokePattern);
            StrokePatternOptions = opts.StrokePatternOptions.GetOptions().Select(o => new OptionDto<BrushDto>(o.Name, new BrushDto(o.Value))).ToArray();
            StrokeThickness = Dto.Create(opts.StrokeThickness);
            StrokeThicknessOptions = ValueOptionDto.CreateEach(opts.StrokeThicknessOptions);

            ReferencePoint = Dto.Create(opts.ReferencePoint);
            Offset = Dto.Create(opts.Offset);
        }

        /// <summary>
        /// The highlight form holds no stroke members, so StrokeColor, StrokePattern and
        /// StrokeThickness stay null here.
        /// </summary>
        public AnnotationSettingsDto(HighlightAnnotationSettings opts)
        {
            BlendMode = Dto.Create(opts.BlendMode);
            BlendModeOptions = ValueOptionDto.CreateEach(opts.BlendModeOptions);

            FillColor = Dto.Create(opts.FillColor);
            FillPattern = Dto.Create(opts.FillPattern);
            FillPatternOptions = opts.FillPatternOptions.GetOptions().Select(o => new OptionDto<BrushDto>(o.Name, new BrushDto(o.Value))).ToArray();

            Opacity = Dto.Create(opts.Opacity);

            RoundedCornerRadius = Dto.Create(opts.RoundedCornerRadius);
            UseRoundedCorners = Dto.Create(opts.UseRoundedCorners);
            UseFollowAlong = Dto.Create(opts.UseFollowAlong);

            // The palette and recent colors are converted one element at a time, so their order is
            // kept; CopyToHighlight applies them only when the list is not empty.
            Colors = opts.Colors.SelectToArray(c => Dto.Create(c));
            RecentColors = opts.RecentColors.SelectToArray(c => Dto.Create(c));
        }

        /// <summary>
        /// The line form adds Arrowhead and UseRoundedCorners to the stroke members; CopyToLine
        /// reads only those two.
        /// </summary>
        public AnnotationSettingsDto(LineAnnotationSettings opts)
        {
            Arrowhead = Dto.Create(opts.Arrowhead);
            BlendMode = Dto.Create(opts.BlendMode);
            BlendModeOptions = ValueOptionDto.CreateEach(opts.BlendModeOptions);

            Opacity = Dto.Create(opts.Opacity);

            StrokeColor = Dto.Create(opts.StrokeColor);
            StrokePattern = Dto.Create(opts.StrokePattern);
            StrokePatternOptions = opts.StrokePatternOptions.GetOptions().Select(o => new OptionDto<BrushDto>(o.Name, new BrushDto(o.Value))).ToArray();
            StrokeThickness = Dto.Create(opts.StrokeThickness);
            StrokeThicknessOptions = ValueOptionDto.CreateEach(opts.StrokeThicknessOptions);

            UseRoundedCorners = Dto.Create(opts.UseRoundedCorners);
        }

        /// <summary>
        /// Holds only the stroke, blend and opacity members that CopyToStroked reads back.
        /// </summary>
        public AnnotationSettingsDto(StrokedAnnotationSettings opts)
        {
            BlendMode = Dto.Create(opts.BlendMode);
            BlendModeOptions = ValueOptionDto.CreateEach(opts.BlendModeOptions);

            Opacity = Dto.Create(opts.Opacity);

            StrokeColor = Dto.Create(opts.StrokeColor);
            StrokePattern = Dto.Create(opts.StrokePattern);
            StrokePatternOptions = opts.StrokePatternOptions.GetOptions().Select(o => new OptionDto<BrushDto>(o.Name, new BrushDto(o.Value))).ToArray();
            StrokeThickness = Dto.Create(opts.StrokeThickness);
            StrokeThicknessOptions = ValueOptionDto.CreateEach(opts.StrokeThicknessOptions);
        }

        /// <summary>
        /// Holds both stroke and fill members, so CopyTo can feed CopyToStroked and CopyToFilled
        /// from the same instance.
        /// </summary>
        public AnnotationSettingsDto(FilledAnnotationSettings opts)
        {
            BlendMode = Dto.Create(opts.BlendMode);
            BlendModeOptions = ValueOptionDto.CreateEach(opts.BlendModeOptions);

            FillColor = Dto.Create(opts.FillColor);
            FillPattern = Dto.Create(opts.FillPattern);
            FillPatternOptions = opts.FillPatternOptions.GetOptions().Select(o => new OptionDto<BrushDto>(o.Name, new BrushDto(o.Value))).ToArray();

            Opacity = Dto.Create(opts.Opacity);

            StrokeColor = Dto.Create(opts.StrokeColor);
            StrokePattern = Dto.Create(opts.StrokePattern);
            StrokePatternOptions = opts.StrokePatternOptions.GetOptions().Select(o => new OptionDto<BrushDto>(o.Name, new BrushDto(o.Value))).ToArray();
            StrokeThickness = Dto.Create(opts.StrokeThickness);
            StrokeThicknessOptions = ValueOptionDto.CreateEach(opts.StrokeThicknessOptions);
        }

        /// <summary>
        /// Blur settings carry only a radius and its options. The options are built as
        /// ValueOptionDto&lt;float&gt; from each option's name and value, rather than through
        /// ValueOptionDto.CreateEach.
        /// </summary>
        public AnnotationSettingsDto(BlurAnnotationSettings opts)
        {
            BlurRadius = Dto.Create(opts.BlurRadius);
            BlurRadiusOptions = opts.BlurRadiusOptions.GetOptions().Select(o => new ValueOptionDto<float>(o.Name, o.Value)).ToArray();
        }

        public AnnotationSettingsDto(TextAnnotationSettings opts)
        {
            BlendMode = Dto.Create(opts.BlendMode);
            BlendModeOptions = ValueOptionDto.CreateEach(opts.BlendModeOptions);

            FillColor = Dto.Create(opts.FillColor);
            FillPattern = Dto.Create(opts.FillPattern);
            FillPatternOptions = opts.FillPatternOptions.GetOptions().Select(o => new OptionDto<BrushDto>(o.Name, new BrushDto(o.Value))).ToArray();

            Opacity = Dto.Create(opts.Opacity);

            StrokeColor = Dto.Create(opts.StrokeColor);
            StrokePattern = Dto.Create(opts.StrokePattern);
            StrokePatternOptions = opts.StrokePatternOptions.GetOptions().Select(o => new OptionDto<BrushDto>(o.Name, new BrushDto(o.Value))).ToArray();
            StrokeThickness = Dto.Create(opts.StrokeThickness);
            StrokeThicknessOptions = ValueOptionDto.CreateEach(opts.StrokeThicknessOptions);

            // FontFamily is stored as a plain string rather than a ValueDto, so CopyToText tests
            // it against null instead of calling TryGetValue.
            FontFamily = opts.FontFamily;
            FontFamilyOptions = OptionDto.CreateEach(opts.FontFamilyOptions);
            FontSize = Dto.Create(opts.FontSize);
            FontSizeOptions = ValueOptionDto.CreateEach(opts.FontSizeOptions);
            // The four style flags pass an extra true argument to Dto.Create, unlike the other
            // values in this class.
            IsBold = Dto.Create(opts.IsBold, true);
            IsItalic = Dto.Create(opts.IsItalic, true);
            IsUnderlined = Dto.Create(opts.IsUnderlined, true);
            IsStrikeThrough = Dto.Create(opts.IsStrikeThrough, true);
        }

        public AnnotationSettingsDto(CalloutAnnotationSettings opts)
        {
            // Each style option's settings is converted with this same callout constructor, and
            // its own CalloutStyleOptions is then cleared. As a result, a nested style never
            // carries a style list and the serialized tree stops one level down.
            CalloutStyleOptions = opts.StyleOptions.GetOptions().SelectToArray(o => new OptionDto<AnnotationSettingsDto>(o.Name, new AnnotationSettingsDto(o.Value) { CalloutStyleOptions = null }));
            Connector = Dto.Create(opts.Connector);
            ConnectorOptions = OptionDto.CreateEach(opts.ConnectorOptions, d => new DrawingDto(d));
            IsMaskVisible = Dto.Create(opts.IsMaskVisible);
            MaskBlurRadius = Dto.Create(opts.MaskBlurRadius);
            MaskBlurRadiusOptions = ValueOptionDto.CreateEach(opts.MaskBlurRadiusOptions);
            MaskColor = Dto.Create(opts.MaskColor);
            MaskOpacity = Dto.Create(opts.MaskOpacity);
            PopupCornerRadius = Dto.Create(opts.PopupCornerRadius);
            PopupCornerRadiusOptions = ValueOptionDto.CreateEach(opts.PopupCornerRadiusOptions);
            // A missing popup effect stays null rather than being wrapped. CopyToCallout reads a
            // null PopupEffect as an instruction to clear the destination's effect.
            PopupEffect = opts.PopupEffect != null ? new EffectDto(opts.PopupEffect) : null;
            PopupEffectOptions = OptionDto.CreateEach(opts.PopupEffectOptions, v => new EffectDto(v));
            PopupMargin = Dto.Create(opts.PopupMargin);
            PopupStrokeColor = Dto.Create(opts.PopupStrokeColor);
            PopupStrokeThickness = Dto.Create(opts.PopupStrokeThickness);
            PopupStrokeThicknessOptions = ValueOptionDto.CreateEach(opts.PopupStrokeThicknessOptions);
            SourceEffect = opts.SourceEffect != null ? new EffectDto(opts.SourceEffect) : null;
            SourceEffectOptions = opts.SourceEffectOptions.GetOptions().Select(o => new OptionDto<EffectDto>(o.Name, new EffectDto(o.Value))).ToArray();
            SyncAnnotations = Dto.Create(opts.SyncAnnotations);
        }
        #endregion

        #region Methods
        /// <summary>
        /// The checks are independent ifs, not else-ifs, and the 'is' test also matches derived
        /// types. A destination that is more than one of these types therefore gets every matching
        /// helper, in this order. For example, a type deriving from both stroked and filled
        /// settings runs CopyToStroked and then CopyToFilled.
        /// </summary>
        public override void CopyTo(AnnotationSettings destination, bool deepCopy = false)
        {
            if (destination is StrokedAnnotationSettings stroked)
                CopyToStroked(stroked);

            if (destination is FilledAnnotationSettings filled)
                CopyToFilled(filled);

            if (destination is LineAnnotationSettings line)
                CopyToLine(line);

            if (destination is TextAnnotationSettings text)
                CopyToText(text);

            if (destination is BlurAnnotationSettings blur)
                CopyToBlur(blur);

            if (destination is HighlightAnnotationSettings highlight)
                CopyToHighlight(highlight);

            if (destination is CalloutAnnotationSettings callout)
                CopyToCallout(callout);

            if (destination is ExhibitStickerSettings exhibitSticker)
                CopyToExhibitSticker(exhibitSticker);
        }

        /// <summary>
        /// Fields are rebuilt through TryCreateEach, and SetItems replaces the sticker's whole
        /// field list only when that conversion reports success.
        /// </summary>
        private void CopyToExhibitSticker(ExhibitStickerSettings s)
        {
            if (RoundedCornerRadius.TryGetValue(out var roundedCornerRadius))
                s.RoundedCornerRadius = roundedCornerRadius;

            if (Size.TryGetValue(out var size))
                s.Size = size;

            if (Scale.TryGetValue(out var scale))
                s.Scale = scale;

            if (ReferencePoint.TryGetValue(out var referencePoint))
                s.ReferencePoint = referencePoint;

            if (Offset.TryGetValue(out var offset))
                s.Offset = offset;

            if (Fields.TryCreateEach<ExhibitLabelField>(out var fields, false))
                s.Fields.SetItems(fields);
        }

        /// <summary>
        /// BlendMode and Opacity are applied here, so they reach a destination only when it is a
        /// StrokedAnnotationSettings.
        /// </summary>
        private void CopyToStroked(StrokedAnnotationSettings s)
        {
            if (StrokeThickness.TryGetValue(out var strokeThickness))
                s.StrokeThickness = strokeThickness;

            if (StrokeColor.TryGetValue(out var strokeColor))
                s.StrokeColor = strokeColor;

            // StrokePattern is tested for null before TryCreate, so a pattern missing from the XML
            // leaves the destination's current pattern in place.
            if (StrokePattern != null && StrokePattern.TryCreate<Brush>(out var strokePattern))
                s.StrokePattern = strokePattern;

            if (BlendMode.TryGetValue(out var blendMode))
                s.BlendMode = blendMode;

            if (Opacity.TryGetValue(out var opacity))
                s.Opacity = opacity;

            // The first lambda makes choosing an option write its value into s. The second marks
            // the option as current when s's thickness equals it. Both capture s, so the built
            // options work only on this destination instance.
            if (StrokeThicknessOptions.TryCreateEach(out var strokeThicknessOptions, v => s.StrokeThickness = v, v => s.StrokeThickness == v))
                s.StrokeThicknessOptions.SetOptions(strokeThicknessOptions);

            if (BlendModeOptions.TryCreateEach(out var blendModeOptions, v => s.BlendMode = v, v => s.BlendMode == v))
                s.BlendModeOptions.SetOptions(blendModeOptions);

            // Choosing a brush option assigns a clone, so that later edits to the settings'
            // pattern do not touch the option's brush. The equivalence test returns false while
            // the current pattern is null.
            if (StrokePatternOptions.TryCreateEach<BrushDto, Brush>(out var strokePatternOptions, v => s.StrokePattern = v?.Clone(), v => s.StrokePattern?.IsEquivalent(v) ?? false))
                s.StrokePatternOptions.SetOptions(strokePatternOptions);
        }

        /// <summary>
        /// Stroke, blend and opacity are not handled here; CopyToStroked covers them when the
        /// destination is also stroked.
        /// </summary>
        private void CopyToFilled(FilledAnnotationSettings s)
        {
            if (FillColor.TryGetValue(out var fillColor))
                s.FillColor = fillColor;

            if (FillPattern != null && FillPattern.TryCreate<Brush>(out var fillPattern))
                s.FillPattern = fillPattern;

            if (FillPatternOptions.TryCreateEach<BrushDto, Brush>(out var fillPatternOptions, v => s.FillPattern = v?.Clone(), v => s.FillPattern?.IsEquivalent(v) ?? false))
                s.FillPatternOptions.SetOptions(fillPatternOptions);
        }

        /// <summary>
        /// Only the two line-specific flags are handled here; the line's stroke members come
        /// through CopyToStroked.
        /// </summary>
        private void CopyToLine(LineAnnotationSettings o)
        {
            if (UseRoundedCorners.TryGetValue(out var useRoundedCorners))
                o.UseRoundedCorners = useRoundedCorners;

            if (Arrowhead.TryGetValue(out var arrowhead))
                o.Arrowhead = arrowhead;
        }

        /// <summary>
        /// Font family and size are assigned before their option lists are installed, so the
        /// equivalence tests built below compare against the values just copied.
        /// </summary>
        private void CopyToText(TextAnnotationSettings t)
        {
            if (FontFamily != null)
                t.FontFamily = FontFamily;

            if (FontSize.TryGetValue(out var fontSize))
                t.FontSize = fontSize;

            if (IsBold.TryGetValue(out var isBold))
                t.IsBold = isBold;

            if (IsItalic.TryGetValue(out var isItalic))
                t.IsItalic = isItalic;

            if (IsUnderlined.TryGetValue(out var isUnderlined))
                t.IsUnderlined = isUnderlined;

            if (IsStrikeThrough.TryGetValue(out var isStrikeThrough))
                t.IsStrikeThrough = isStrikeThrough;

            // Font size options match through IsEquivalent, while font family options below match
            // with ==, which for strings compares the characters.
            if (FontSizeOptions.TryCreateEach(out var stampFontSizeOptions, v => t.FontSize = v, v => t.FontSize.IsEquivalent(v)))
                t.FontSizeOptions.SetOptions(stampFontSizeOptions);

            if (FontFamilyOptions.TryCreateEach(out var stampFontFamilyOptions, v => t.FontFamily = v, v => t.FontFamily == v))
                t.FontFamilyOptions.SetOptions(stampFontFamilyOptions);
        }

        /// <summary>
        /// The radius is set first, so that the options' equivalence test sees the copied radius
        /// when SetOptions installs the list.
        /// </summary>
        private void CopyToBlur(BlurAnnotationSettings b)
        {
            if (BlurRadius.TryGetValue(out var blurRadius))
                b.BlurRadius = blurRadius;

            if (BlurRadiusOptions.TryCreateEach(out var blurRadiusOptions, v => b.BlurRadius = v, v => b.BlurRadius.IsEquivalent(v)))
                b.BlurRadiusOptions.SetOptions(blurRadiusOptions);
        }
        #endregion

        #region CalloutAnnotationSettings
        /// <summary>
        /// The highlight members are applied only when the destination is a
        /// HighlightAnnotationSettings.
        /// </summary>
        protected void CopyToHighlight(HighlightAnnotationSettings h)
        {
            if (UseRoundedCorners.TryGetValue(out var useRoundedCorners))
                h.UseRoundedCorners = useRoundedCorners;

            if (UseFollowAlong.TryGetValue(out var useFollowAlong))
                h.UseFollowAlong = useFollowAlong;

            if (RoundedCornerRadius.TryGetValue(out var roundedCornerRadius))
                h.RoundedCornerRadius = roundedCornerRadius;

            // An empty color list counts as no value: with zero entries, h.Colors keeps its
            // current items rather than being emptied. The same rule applies to RecentColors.
            if (Colors.TryGetValues(out var colors) && colors.Count > 0)
                h.Colors.SetItems(colors);

            if (RecentColors.TryGetValues(out var recentColors) && recentColors.Count > 0)
                h.RecentColors.SetItems(recentColors);
        }

        /// <summary>
        /// Scalar mask and popup values are copied first, then the three nullable objects, then the
        /// option lists, and finally the nested style options.
        /// </summary>
        private void CopyToCallout(CalloutAnnotationSettings c)
        {
            if (IsMaskVisible.TryGetValue(out var isMaskVisible))
                c.IsMaskVisible = isMaskVisible;

            if (MaskColor.TryGetValue(out var maskColor))
                c.MaskColor = maskColor;

            if (MaskOpacity.TryGetValue(out var maskOpacity))
                c.MaskOpacity = maskOpacity;

            if (MaskBlurRadius.TryGetValue(out var maskBlurRadius))
                c.MaskBlurRadius = maskBlurRadius;

            if (PopupStrokeColor.TryGetValue(out var popupStrokeColor))
                c.PopupStrokeColor = popupStrokeColor;

            if (PopupStrokeThickness.TryGetValue(out var popupStrokeThickness))
                c.PopupStrokeThickness = popupStrokeThickness;

            if (PopupCornerRadius.TryGetValue(out var popupCornerRadius))
                c.PopupCornerRadius = popupCornerRadius;

            if (PopupMargin.TryGetValue(out var popupMargin))
                c.PopupMargin = popupMargin;

            if (SyncAnnotations.TryGetValue(out var syncAnnotations))
                c.SyncAnnotations = syncAnnotations;

            // Unlike the value members, a null Connector clears the destination's connector. A
            // non-null DrawingDto that fails TryCreate leaves the current connector unchanged. The
            // two effects below follow the same three-way rule.
            if (Connector.TryCreate<CanvasDrawing>(out var connector))
                c.Connector = connector;
            else if (Connector == null)
                c.Connector = null;

            if (SourceEffect.TryCreate<Effect>(out var sourceEffect))
                c.SourceEffect = sourceEffect;
            else if (SourceEffect == null)
                c.SourceEffect = null;

            if (PopupEffect.TryCreate<Effect>(out var popupEffect))
                c.PopupEffect = popupEffect;
            else if (PopupEffect == null)
                c.PopupEffect = null;

            // Connector options install a drawing as the current connector when chosen. An option
            // counts as current only when a connector exists and IsEquivalent matches it.
            if (ConnectorOptions.TryCreateEach<DrawingDto, CanvasDrawing>(out var connectorOptions, v => c.Connector = v, v => c.Connector?.IsEquivalent(v) ?? false))
                c.ConnectorOptions.SetOptions(connectorOptions);

            if (MaskBlurRadiusOptions.TryCreateEach(out var maskBlurRadiusOptions, v => c.MaskBlurRadius = v, v => c.MaskBlurRadius.IsEquivalent(v)))
                c.MaskBlurRadiusOptions.SetOptions(maskBlurRadiusOptions);

            if (PopupCornerRadiusOptions.TryCreateEach(out var cornerRadiusOptions, v => c.PopupCornerRadius = v, v => c.PopupCornerRadius.IsEquivalent(v)))
                c.PopupCornerRadiusOptions.SetOptions(cornerRadiusOptions);

            if (PopupEffectOptions.TryCreateEach<EffectDto, Effect>(out var popupEffectOptions, v => c.PopupEffect = v, v => c.PopupEffect?.IsEquivalent(v) ?? false))
                c.PopupEffectOptions.SetOptions(popupEffectOptions);

            if (PopupStrokeThicknessOptions.TryCreateEach(out var popupStrokeThicknessOptions, v => c.PopupStrokeThickness = v, v => c.PopupStrokeThickness.IsEquivalent(v)))
                c.PopupStrokeThicknessOptions.SetOptions(popupStrokeThicknessOptions);

            if (SourceEffectOptions.TryCreateEach<EffectDto, Effect>(out var sourceEffectOptions, v => c.SourceEffect = v, v => c.SourceEffect?.IsEquivalent(v) ?? false))
                c.SourceEffectOptions.SetOptions(sourceEffectOptions);

            // Null entries and entries without a Value are dropped, and a missing name becomes an
            // empty string. Each remaining entry becomes a fully built CalloutAnnotationSettings.
            // Choosing it copies that settings object onto c with deepCopy true, and it counts as
            // current when c IsEquivalent to it.
            if (CalloutStyleOptions != null)
            {
                var styleOptions = CalloutStyleOptions.WhereNotNull().Where(o => o.Value != null).Select(o => new Option<CalloutAnnotationSettings>(o.Name ?? string.Empty, CreateCalloutOptions(o.Value), 
                    v =>
                    {
                        if (v != null)
                            v.CopyTo(c, true);
                    },
                    v => c.IsEquivalent(v))).ToArray();

                c.StyleOptions.SetOptions(styleOptions.AsReadOnlyArray());
            }
        }
        
        /// <summary>
        /// Creates a fresh callout settings object and fills it from the nested DTO through the
        /// same CopyTo path. When the DTO came from the callout constructor, its
        /// CalloutStyleOptions is null, so this nested copy skips the style block and the recursion
        /// ends.
        /// </summary>
        private static CalloutAnnotationSettings CreateCalloutOptions(AnnotationSettingsDto dto)
        {
            var options = new CalloutAnnotationSettings();
            dto.CopyTo(options, true);
            return options;
        }
        #endregion

        #region ICanCreate
        /// <summary>
        /// As an explicit interface implementation, this is reachable only through an
        /// ICanCreate&lt;ExhibitStickerSettings&gt; reference. Values missing from the DTO keep
        /// whatever defaults the new ExhibitStickerSettings starts with.
        /// </summary>
        ExhibitStickerSettings ICanCreate<ExhibitStickerSettings>.Create()
        {
            var destination = new ExhibitStickerSettings();
            CopyTo(destination, true);
            return destination;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Stroke members shared by the stroked, filled, line and text forms; CopyToStroked reads
        /// them.
        /// </summary>
        public ValueDto<Color> StrokeColor { get; set; }

        public ValueDto<float> StrokeThickness { get; set; }

        public BrushDto StrokePattern { get; set; }

        public ValueDto<BlendMode> BlendMode { get; set; }

        public ValueDto<float> Opacity { get; set; }

        /// <summary>
        /// XmlArrayItem sets the name of each element inside the array. The array element itself
        /// keeps the property name.
        /// </summary>
        [XmlArrayItem("BlendModeOption")]
        public ValueOptionDto<BlendMode>[] BlendModeOptions { get; set; }

        [XmlArrayItem("StrokePatternOption")]
        public OptionDto<BrushDto>[] StrokePatternOptions { get; set; }

        [XmlArrayItem("StrokeThicknessOption")]
        public ValueOptionDto<float>[] StrokeThicknessOptions { get; set; }

        /// <summary>
        /// Fill members shared by the exhibit sticker, highlight, filled and text forms;
        /// CopyToFilled reads them.
        /// </summary>
        public ValueDto<Color> FillColor { get; set; }

        public BrushDto FillPattern { get; set; }

        [XmlArrayItem("FillPatternOption")]
        public OptionDto<BrushDto>[] FillPatternOptions { get; set; }

        public ValueDto<bool> UseRoundedCorners { get; set; }

        /// <summary>
        /// Shared by the highlight and exhibit sticker forms, and read by both CopyToHighlight and
        /// CopyToExhibitSticker.
        /// </summary>
        public ValueDto<Size> RoundedCornerRadius { get; set; }

        public ValueDto<bool> UseFollowAlong { get; set; }

        /// <summary>
        /// Colors and RecentColors both name their items Color; they are told apart by the
        /// enclosing array element.
        /// </summary>
        [XmlArrayItem("Color")]
        public ValueDto<Color>[] Colors { get; set; }

        [XmlArrayItem("Color")]
        public ValueDto<Color>[] RecentColors { get; set; }

        public ValueDto<Arrowhead> Arrowhead { get; set; }

        public ValueDto<float> BlurRadius { get; set; }

        [XmlArrayItem("BlurRadiusOption")]
        public ValueOptionDto<float>[] BlurRadiusOptions { get; set; }

        /// <summary>
        /// Callout mask members, read only by CopyToCallout.
        /// </summary>
        public ValueDto<bool> IsMaskVisible { get; set; }

        public ValueDto<Color> MaskColor { get; set; }

        public ValueDto<float> MaskOpacity { get; set; }

        public ValueDto<float> MaskBlurRadius { get; set; }

        public EffectDto SourceEffect { get; set; }

        /// <summary>
        /// The Popup* properties serialize under Callout* element names, so the XML names differ
        /// from the property names.
        /// </summary>
        [XmlElement("CalloutEffect")]
        public EffectDto PopupEffect { get; set; }

        [XmlElement("CalloutStrokeColor")]
        public ValueDto<Color> PopupStrokeColor { get; set; }

        [XmlElement("CalloutStrokeThickness")]
        public ValueDto<float> PopupStrokeThickness { get; set; }

        [XmlElement("CalloutCornerRadius")]
        public ValueDto<float> PopupCornerRadius { get; set; }

        [XmlElement("CalloutMargin")]
        public ValueDto<Thickness> PopupMargin { get; set; }

        public ValueDto<bool> SyncAnnotations { get; set; }

        /// <summary>
        /// A null Connector is meaningful: CopyToCallout treats it as clearing the connector, not
        /// as leaving it unchanged.
        /// </summary>
        public DrawingDto Connector { get; set; }

        [XmlArrayItem("ConnectorOption")]
        public OptionDto<DrawingDto>[] ConnectorOptions { get; set; }

        [XmlArrayItem("MaskBlurRadiusOption")]
        public ValueOptionDto<float>[] MaskBlurRadiusOptions { get; set; }

        /// <summary>
        /// Both the array name and the item name are overridden here, unlike most option arrays,
        /// which keep the property name for the array.
        /// </summary>
        [XmlArray("CalloutCornerRadiusOptions")]
        [XmlArrayItem("CornerRadiusOption")]
        public ValueOptionDto<float>[] PopupCornerRadiusOptions { get; set; }

        [XmlArray("CalloutEffectOptions")]
        [XmlArrayItem("CalloutEffectOption")]
        public OptionDto<EffectDto>[] PopupEffectOptions { get; set; }

        [XmlArray("CalloutStrokeThicknessOptions")]
        [XmlArrayItem("CalloutStrokeThicknessOption")]
        public ValueOptionDto<float>[] PopupStrokeThicknessOptions { get; set; }

        [XmlArrayItem("SourceEffectOption")]
        public OptionDto<EffectDto>[] SourceEffectOptions { get; set; }

        /// <summary>
        /// Each entry nests a whole AnnotationSettingsDto. CopyToCallout turns each one into a
        /// separate CalloutAnnotationSettings.
        /// </summary>
        [XmlArrayItem("CalloutStyleOption")]
        public OptionDto<AnnotationSettingsDto>[] CalloutStyleOptions { get; set; }

        /// <summary>
        /// Text members, written by the text constructor and read by CopyToText.
        /// </summary>
        public string FontFamily { get; set; }

        public ValueDto<float> FontSize { get; set; }

        public ValueDto<bool> IsBold { get; set; }

        public ValueDto<bool> IsItalic { get; set; }

        public ValueDto<bool> IsUnderlined { get; set; }

        public ValueDto<bool> IsStrikeThrough { get; set; }

        [XmlArrayItem("FontFamilyOption")]
        public OptionDto<string>[] FontFamilyOptions { get; set; }

        [XmlArrayItem("FontSizeOption")]
        public ValueOptionDto<float>[] FontSizeOptions { get; set; }

        /// <summary>
        /// Exhibit sticker geometry: size, scale, anchor point and offset, each applied only when
        /// present.
        /// </summary>
        public ValueDto<Size> Size { get; set; }

        public ValueDto<Vector> Scale { get; set; }

        public ValueDto<AnchorPoint> ReferencePoint { get; set; }

        public ValueDto<Vector> Offset { get; set; }

        /// <summary>
        /// Each label field serializes as a Field element, and CopyToExhibitSticker replaces the
        /// sticker's whole field list with them.
        /// </summary>
        [XmlArrayItem("Field")]
        public ExhibitLabelFieldDto[] Fields { get; set; }
        #endregion
    }
}
