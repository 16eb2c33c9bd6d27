/*
 * Abstract base for probe settings; subclasses decide validity against a file manager.
 */
using OblaRo.Data;
using OblaRo.Services;

namespace OblaRo.Settings
{
    public abstract class AudioVisualProbeSettings : SettingsBase<AudioVisualProbeSettings>
    {
        public abstract bool Validate(IFileManager fileManager);
    }
}
