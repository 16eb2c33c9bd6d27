namespace OblaRo.Commands;

/// <summary>
/// Defines options for how a command invalidates.
/// </summary>
public class CommandInvalidationOptions
{
	/// <summary>
	/// Gets or sets a value indicating whether the command invalidates when the current case changes.
	/// </summary>
	public bool CaseChanged { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the command invalidates when the playback state changes.
	/// </summary>
	public bool PlaybackStateChanged { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the command invalidates when the record selection changes.
	/// </summary>
	public bool RecordSelectionChanged { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the command invalidates when the presentation mode changes.
	/// </summary>
	public bool PresentationModeChanged { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the command invalidates when the active media changes.
	/// </summary>
	public bool ActiveMediaChanged { get; set; }
}
