namespace OblaRo.Commands;

/// <summary>
/// Defines execution requirements for a command.
/// </summary>
public class CommandExecutionRequirements
{
	/// <summary>
	/// Gets or sets a value indicating whether a valid license is required to execute.
	/// </summary>
	public bool ValidLicense { get; set; }

	/// <inheritdoc cref="Throttleable.MinimumTimeBetweenExecutions"/>
	public TimeSpan ElapsedSinceLastExecution { get; set; }
}
