namespace OblaRo.Devices;

/// <summary>
/// A Windows sound device.
/// </summary>
public interface IWindowsAudioOutput : IAudioOutput
{
}
