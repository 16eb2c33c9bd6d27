/*
 * Represents an audio output by id and display name, with a static, clearable cache of outputs.
 */
using OblaRo.Collections;

namespace OblaRo.Devices;

[ServiceRegistration(ServiceInstanceScope.Singleton, typeof(IMacAudioOutput), typeof(IAudioOutput))]
public class MacAudioOutput : ObservableObject, IMacAudioOutput
{
    private static IReadOnlyArray<IMacAudioOutput>? _outputs;

    public MacAudioOutput(string id, string? displayName = null)
    {
        Id = id;
        // A missing display name falls back to the id.
        DisplayName = displayName ?? id;
    }

    public string Id { get; set; }
    public string DisplayName { get; set; }

    public static void Invalidate() => _outputs = null;

    public static IReadOnlyArray<IMacAudioOutput> AllAudioOutputs
    {
        // Reads give an empty array while nothing is cached.
        get => _outputs ?? ReadOnlyArray<IMacAudioOutput>.Empty;
    }
}
