namespace OblaRo.Settings;

/// <summary>
/// Canvas settings of their own, with the defaults of <see cref="CanvasSettingsBase{TSelf}"/>; a
/// canvas context given no settings uses these.
/// </summary>
public class CanvasSettings : CanvasSettingsBase<CanvasSettings>
{
    public CanvasSettings()
    {
        SetDefaults();
    }

    public override CanvasSettings CloneEmpty() => new CanvasSettings();
}
