namespace OblaRo.Devices;

/// <summary>
/// A device that plays sound.
/// </summary>
public interface IAudioOutput
{
    /// <summary>
    /// The name the platform knows the device by.
    /// </summary>
    string Id { get; set; }

    string DisplayName { get; set; }
}
