#nullable enable annotations


using OblaRo.Data;

#nullable restore

namespace OblaRo.Settings;

/// <summary>
/// Cloning returns an empty instance of this derived type.
/// </summary>
public class GentleAlignerSettings : ForcedAlignerSettings
{
    public override ForcedAlignerSettings CloneEmpty()
    {
        return new GentleAlignerSettings();
    }
}
