/*
 * Abstract base for encoder settings that holds encoding parameters and a list of named parameter
 * options. CopyTo passes only the option list to another instance, and subclasses decide validity
 * against a file manager.
 */
using System.Threading;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Media;
using OblaRo.Services;

namespace OblaRo.Settings
{
    public abstract class AudioVisualEncoderSettings : SettingsBase<AudioVisualEncoderSettings>
    {
        public abstract bool Validate(IFileManager fileManager);

        public override void CopyTo(AudioVisualEncoderSettings destination, bool deepCopy = false)
        {
            // A deep copy rebuilds each option from its name and value through Option.Create;
            // otherwise the source's read-only items are handed over as they are.
            var options = deepCopy ? EncodingParameterOptions.SelectToReadOnly(o => Option.Create(o.Name, o.Value)) : EncodingParameterOptions.ReadOnly;
            destination.EncodingParameterOptions.SetItems(options, CancellationToken.None);
        }

        public AudioVisualEncodingParameters EncodingParameters { get; } = new AudioVisualEncodingParameters();

        public Options<AudioVisualEncodingParameters> EncodingParameterOptions { get; } = new Options<AudioVisualEncodingParameters>();
    }
}
