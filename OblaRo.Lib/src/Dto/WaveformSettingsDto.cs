using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Dto;

/// <summary>
/// Contains the serializable state of a <see cref="WaveformSettings"/>.
/// </summary>
[XmlType("WaveformSettings")]
public class WaveformSettingsDto : DataTransferObject<WaveformSettings>
{
    /// <summary>
    /// Initializes a new instance of <see cref="WaveformSettingsDto"/>
    /// </summary>
    public WaveformSettingsDto() { }

    /// <summary>
    /// Initializes a new instance of <see cref="WaveformSettingsDto"/>
    /// </summary>
    public WaveformSettingsDto(WaveformSettings s)
    {
        // Brushes and strokes are wrapped only when set, so a null source property gives a null
        // DTO property.
        TopPeakFill = s.TopPeakFill is not null ? new BrushDto(s.TopPeakFill) : null;
        BottomPeakFill = s.BottomPeakFill is not null ? new BrushDto(s.BottomPeakFill) : null;
        Background = s.Background is not null ? new BrushDto(s.Background) : null;
        PeakWidth = Dto.Create(s.PeakWidth);
        PeakGap = Dto.Create(s.PeakGap);
        PeakHeightScale = Dto.Create(s.PeakHeightScale);
        IgnoreDpiScaling = Dto.Create(s.IgnoreDpiScaling);
        PeakMagnitudeThreshold = Dto.Create(s.PeakMagnitudeThreshold);
        Quality = Dto.Create(s.Quality);
        Height = Dto.Create(s.Height);
        IsHidden = Dto.Create(s.IsHidden);
        AutoRangeMaxScale = Dto.Create(s.AutoRangeMaxScale);
        IsAutoRangingEnabled = Dto.Create(s.IsAutoRangingEnabled);
        Overlay = s.Overlay is not null ? new BrushDto(s.Overlay) : null;
        Border = s.Border is not null ? new BrushDto(s.Border) : null;
        BorderThickness = Dto.Create(s.BorderThickness);
        ZeroLine = s.ZeroLine is not null ? new StrokeDto(s.ZeroLine) : null;
        TickLine = s.TickLine is not null ? new StrokeDto(s.TickLine) : null;
    }

    /// <inheritdoc />
    public override void CopyTo(
        WaveformSettings destination,
        bool deepCopy = false)
    {
        // Every property is applied only when its DTO value exists, so settings missing from older
        // or partial XML keep the destination's current values.
        if (Overlay.TryCreate(out Brush? ol)) {
            destination.Overlay = ol;
        }

        if (Border.TryCreate(out Brush? bord)) {
            destination.Border = bord;
        }

        if (BorderThickness.TryGetValue(out Thickness bt)) {
            destination.BorderThickness = bt;
        }

        if (PeakWidth.TryGetValue(out float pw)) {
            destination.PeakWidth = pw;
        }

        if (PeakGap.TryGetValue(out float pg)) {
            destination.PeakGap = pg;
        }

        if (IgnoreDpiScaling.TryGetValue(out bool ids)) {
            destination.IgnoreDpiScaling = ids;
        }

        if (PeakHeightScale.TryGetValue(out float phs)) {
            destination.PeakHeightScale = phs;
        }

        if (PeakMagnitudeThreshold.TryGetValue(out float pmt)) {
            destination.PeakMagnitudeThreshold = pmt;
        }

        if (Quality.TryGetValue(out float q)) {
            destination.Quality = q;
        }

        if (Height.TryGetValue(out float h)) {
            destination.Height = h;
        }

        if (IsHidden.TryGetValue(out bool ih)) {
            destination.IsHidden = ih;
        }

        // Brush and stroke DTOs create new instances rather than sharing the source objects.
        if (TopPeakFill.TryCreate(out Brush? tpf)) {
            destination.TopPeakFill = tpf;
        }

        if (BottomPeakFill.TryCreate(out Brush? bpf)) {
            destination.BottomPeakFill = bpf;
        }

        if (Background.TryCreate(out Brush? bg)) {
            destination.Background = bg;
        }

        if (AutoRangeMaxScale.TryGetValue(out float arms)) {
            destination.AutoRangeMaxScale = arms;
        }

        if (IsAutoRangingEnabled.TryGetValue(out bool iar)) {
            destination.IsAutoRangingEnabled = iar;
        }

        if (ZeroLine.TryCreate(out Stroke? zl)) {
            destination.ZeroLine = zl;
        }

        if (TickLine.TryCreate(out Stroke? tl)) {
            destination.TickLine = tl;
        }
    }

    /// <summary>
    /// Gets or sets the top peak waveform fill.
    /// </summary>
    public BrushDto? TopPeakFill { get; set; }

    /// <summary>
    /// Gets or sets the bottom peak waveform fill.
    /// </summary>
    public BrushDto? BottomPeakFill { get; set; }

    /// <summary>
    /// Gets or sets the width of the peaks within the waveform display.
    /// </summary>
    public ValueDto<float>? PeakWidth { get; set; }

    /// <summary>
    /// Gets or sets the gap to place between the peaks within the waveform display.
    /// </summary>
    public ValueDto<float>? PeakGap { get; set; }

    /// <summary>
    /// Gets or sets a value to scale the peaks within the waveform display.
    /// </summary>
    public ValueDto<float>? PeakHeightScale { get; set; }

    /// <summary>
    /// Gets or sets the background of the waveform display.
    /// </summary>
    public BrushDto? Background { get; set; }

    /// <summary>
    /// Gets or sets whether the zero line is visible.
    /// </summary>
    public ValueDto<bool>? ShowZeroLine { get; set; }

    /// <summary>
    /// Gets or sets whether DPI scaling of the peaks is ignored.
    /// </summary>
    public ValueDto<bool>? IgnoreDpiScaling { get; set; }

    /// <summary>
    /// Gets or sets the magnitude below which peaks are not drawn.
    /// </summary>
    public ValueDto<float>? PeakMagnitudeThreshold { get; set; }

    /// <summary>
    /// Gets or sets the number of peaks to represent per pixel.
    /// </summary>
    public ValueDto<float>? Quality { get; set; }

    /// <summary>
    /// Gets or sets the height of the waveform display.
    /// </summary>
    public ValueDto<float>? Height { get; set; }

    /// <summary>
    /// Gets or sets whether the waveform is hidden.
    /// </summary>
    public ValueDto<bool>? IsHidden { get; set; }

    /// <summary>
    /// Gets or sets the maximum scale to apply during dynamic waveform range adjustment.
    /// </summary>
    public ValueDto<float>? AutoRangeMaxScale { get; set; }

    /// <summary>
    /// Gets or sets whether dynamic waveform range adjustment is enabled.
    /// </summary>
    public ValueDto<bool>? IsAutoRangingEnabled { get; set; }

    /// <summary>
    /// Gets or sets the waveform border.
    /// </summary>
    public BrushDto? Border { get; set; }

    /// <summary>
    /// Gets or sets the waveform overlay brush.
    /// </summary>
    public BrushDto? Overlay { get; set; }

    /// <summary>
    /// Gets or sets the tick line.
    /// </summary>
    public StrokeDto? TickLine { get; set; }

    /// <summary>
    /// Gets or sets the zero line.
    /// </summary>
    public StrokeDto? ZeroLine { get; set; }

    /// <summary>
    /// Gets or sets the waveform border thickness.
    /// </summary>
    public ValueDto<Thickness>? BorderThickness { get; set; }
}
