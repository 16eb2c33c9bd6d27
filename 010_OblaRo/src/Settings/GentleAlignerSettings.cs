#nullable enable annotations


using OblaRo.Data;

#nullable restore

namespace OblaRo.Settings;

/// <summary>
/// Cloning returns a plain base settings object, not this derived type.
/// </summary>
public class GentleAlignerSettings : ForcedAlignerSettings
{
    public override ForcedAlignerSettings CloneEmpty()
    {
        return new ForcedAlignerSettings();
    }
}
