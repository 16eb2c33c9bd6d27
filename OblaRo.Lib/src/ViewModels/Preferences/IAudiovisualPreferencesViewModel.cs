/*
 * Declares what the audio and video preferences pane binds to: engine lists of named settings
 * options, dependent string option lists, the current selections, scalar preferences, per-section
 * validity flags and two reset actions. In AudiovisualPreferencesViewModel, changing an engine
 * selection refills its dependent list, and the rate string is parsed into separate rate lists
 * when saved.
 */
using System.ComponentModel;
using OblaRo.Collections;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Preferences;

/// <summary>
/// The converter is named by an assembly-qualified string, so this library holds no compile-time
/// reference to that UI assembly; the type is resolved only when the converter is requested.
/// </summary>
[TypeConverter("OblaRo.Xaml.Converters.ViewModelTypeConverter, OblaRo.UI")]
public interface IAudiovisualPreferencesViewModel : IPreferencesPaneViewModel
{
    ObservableList<Option<AudiovisualPlayerSettings>> PlaybackEngines { get; }

    ObservableList<Option<AudiovisualEncoderSettings>> TranscodeEngines { get; }

    ObservableList<Option<AudiovisualProbeSettings>> Probes { get; }


    Options<string> HardwareDecoders { get; }

    Options<string> HardwareEncoders { get; }

    Options<string> VideoRenderers { get; }


    Option<AudiovisualPlayerSettings> SelectedPlaybackEngine { get; set; }

    Option<AudiovisualEncoderSettings> SelectedTranscodeEngine { get; set; }

    Option<AudiovisualProbeSettings> SelectedProbe { get; set; }

    Option<string> SelectedHardwareDecoder { get; set; }

    Option<string> SelectedHardwareEncoder { get; set; }

    Option<string> SelectedVideoRenderer { get; set; }

    Option<string> SelectedAudioOutput { get; set; }


    /// <summary>
    /// Space-separated rates; negative values are reverse speeds, and values that fail to parse are
    /// dropped on save.
    /// </summary>
    string PlaybackRates { get; set; }
    bool AutoOffsetEditLists { get; set; }

    double CueStep { get; set; }

    bool ResumePlaybackAfterCueStep { get; set; }

    bool BeginPlaybackWhenPresenting { get; set; }

    bool ExtendedPlaybackSupport { get; set; }

    bool ClearScreenWhenPlaybackCompletes { get; set; }


    /// <summary>
    /// Settable, but the implementation's Validate overwrites all three flags on each call.
    /// </summary>
    bool IsPlaybackSettingsValid { get; set; }

    bool IsTranscodeSettingsValid { get; set; }

    bool IsProbeSettingsValid { get; set; }


    /// <summary>
    /// Each of the two reset actions restores defaults for only part of the pane and saves nothing.
    /// </summary>
    Task HandlePlaybackDefaultClick();

    Task HandlePlaybackRatesDefaultClick();
}
