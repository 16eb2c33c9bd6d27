/*
 * Probe settings with nothing to configure: validation always passes, defaults do nothing, and an
 * empty clone is a new instance.
 */
using OblaRo.Services;

namespace OblaRo.Settings
{
    public class FileExtensionAudioVisualProbeSettings : AudioVisualProbeSettings
    {
        public override bool Validate(IFileManager fileManager) => true;

        public override AudioVisualProbeSettings CloneEmpty() => new FileExtensionAudioVisualProbeSettings();

        public override void SetDefaults()
        {
        }
    }
}
