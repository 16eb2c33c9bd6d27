namespace OblaRo.Commands;

/// <summary>
/// An immutable result: completed, cancelled, or an error whose exception has already been handled.
/// </summary>
public readonly struct CommandResult
{
	/// <summary>
	/// Shared instances; the default struct value has no exception and whatever status the enum's
	/// zero means.
	/// </summary>
	public static CommandResult Cancelled { get; } = new(CommandResultStatus.Cancelled, null);

	public static CommandResult Completed { get; } = new(CommandResultStatus.Completed, null);

	private CommandResult(CommandResultStatus status, Exception? exception)
	{
		Status = status;
		HandledException = exception;
	}

	/// <summary>
	/// The only way to build an error result, so HasException is true only for the Error status.
	/// </summary>
	public static CommandResult FromHandledException(Exception ex) =>
		new(CommandResultStatus.Error, ex);

	/// <summary>
	/// Gets the exception that occurred while executing.
	/// </summary>
	/// <remarks>If an exception occurred, it has already been handled using the service.</remarks>
	public Exception? HandledException { get; }

	/// <summary>
	/// Gets a value indicating whether <see cref="HandledException"/> is non-null
	/// </summary>
	public bool HasException => HandledException != null;

	/// <summary>
	/// Gets the command result status.
	/// </summary>
	public CommandResultStatus Status { get; }

	/// <summary>
	/// Gets a value indicating whether the command execution was cancelled.
	/// </summary>
	public bool IsCancelled => Status == CommandResultStatus.Cancelled;

	/// <summary>
	/// Gets a value indicating whether the command completed.
	/// </summary>
	public bool IsCompleted => Status == CommandResultStatus.Completed;
}
