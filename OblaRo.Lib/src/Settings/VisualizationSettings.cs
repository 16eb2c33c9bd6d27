using OblaRo.Models;

namespace OblaRo.Settings;

/// <summary>
/// Settings of the waveform and graph visualisations: a filled annotation, and how a waveform is
/// drawn (a line-drawn waveform is placed without its fill).
/// </summary>
public class VisualizationSettings : FilledAnnotationSettings
{
    private WaveType _waveType;

    public WaveType WaveType
    {
        get => _waveType;
        set => Notifier.SetProperty(ref _waveType, value);
    }

    public override void SetDefaults()
    {
        base.SetDefaults();

        WaveType = WaveType.Filled;
    }

    public override void CopyTo(AnnotationSettings destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);

        if (destination is VisualizationSettings d)
            d.WaveType = WaveType;
    }
}
