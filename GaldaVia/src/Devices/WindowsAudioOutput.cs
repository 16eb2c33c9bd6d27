/*
 * Holds an audio output's id and a display name that falls back to the id when none is given. A
 * static list of outputs is shared across instances: Invalidate clears it, and AllAudioOutputs
 * returns an empty array while it is unset.
 */
using OblaRo.Collections;

namespace OblaRo.Devices;

[ServiceRegistration(
	ServiceInstanceScope.SingleContainerScope,
	typeof(IWindowsAudioOutput),
	typeof(IAudioOutput)
	)]
public class WindowsAudioOutput(string id, string? displayName = null)
	: ObservableObject, IWindowsAudioOutput
{
	private static IReadOnlyArray<IWindowsAudioOutput>? _outputs;

	public string Id
	{
		get;
		set;
	} = id;
	public string DisplayName
	{
		get;
		set;
	} = displayName ?? id;

	public static void Invalidate() =>
		_outputs = null;

	public static IReadOnlyArray<IWindowsAudioOutput> AllAudioOutputs =>
		_outputs ?? ReadOnlyArray<IWindowsAudioOutput>.Empty;
}
