/*
 * Holds the path to an ffprobe executable. The default is built from the architecture name, like
 * the encoder's ffmpeg path. CopyTo adds the path after the base copy.
 */
namespace OblaRo.Settings;

public class FFprobeSettings : AudiovisualProbeSettings
{
  private string _ffprobePath;

  public FFprobeSettings()
  {
    SetDefaults();
  }

  public override AudiovisualProbeSettings CloneEmpty()
  {
    return new FFprobeSettings();
  }

  public override void CopyTo(AudiovisualProbeSettings destination, bool deepCopy = false)
  {
    base.CopyTo(destination, deepCopy);

    if (destination is FFprobeSettings destFF)
      destFF.FFprobePath = FFprobePath;
  }

  public sealed override void SetDefaults()
  {
    // Unlike the other settings classes, this does not call base.SetDefaults, so only the path is
    // reset.
    FFprobePath = "./Libraries/ffmpeg-" + Globals.Platform.Runtime.GetArchitectureName(true) + "/ffprobe";
  }

  public string FFprobePath
  {
    get => _ffprobePath;
    set => this.Notifier.SetProperty(ref _ffprobePath, value);
  }
}
