using OblaRo.Threading;
using ICommandContext = OblaRo.Services.ICommandContext;
using ICaseContext = OblaRo.Services.ICaseContext;
namespace OblaRo.Commands;

/// <summary>
/// Defines a command which executes within a case scoped operation
/// </summary>
public abstract class CaseScopedCommand : Command
{
	/// <summary>
	/// Created lazily because DisplayName is usually set in the derived constructor, after this
	/// base constructor has run.
	/// </summary>
	private readonly Lazy<CaseScopedOperation> _executionOp;

	/// <summary>
	/// Initializes a new instance of the <see cref="CaseScopedCommand"/> class with the specified options.
	/// </summary>
	/// <param name="commandContext">
	/// The command context
	/// </param>
	public CaseScopedCommand(ICommandContext commandContext) : base(commandContext)
	{
		// Case-scoped commands must be re-queried whenever the open case changes.
		InvalidatesWhen.CaseChanged = true;

		_executionOp = new Lazy<CaseScopedOperation>(() => new CaseScopedOperation(DisplayName, Dispatcher, CommandContext.WorkList));
	}

	/// <summary>
	/// Additionally evaluates whether the command can execute based on the state of the case.
	/// </summary>
	/// <param name="caseContext">
	/// The current non-null <see cref="ICaseContext"/>
	/// </param>
	protected virtual bool CanExecuteOverride(ICaseContext caseContext)
	{
		return true;
	}

	/// <summary>
	/// Evaluates whether the command can currently execute based on the current state of the application.
	/// </summary>
	/// <returns>
	/// True if CanExecuteOverride returns true and there is a current case, false otherwise.
	/// </returns>
	/// <remarks>
	/// CanExecuteOverride(ICaseContext) will only be invoked if there is a non-null <see
	/// cref="ICaseContext"/>
	/// .
	/// </remarks>
	protected sealed override bool CanExecuteOverride()
	{
		// The case is held only for the duration of the check and released afterwards; with no
		// case open the command is disabled.
		if (!CommandContext.Case.TryHold(out var caseContext))
			return false;

		using (caseContext)
			return CanExecuteOverride(caseContext);
	}

	/// <summary>
	/// Executes this command. Invoked from ExecuteAsync.
	/// </summary>
	protected override async Task<CommandResult> ExecuteInternal()
	{
		// With no open case the command reports cancellation instead of throwing.
		if (!CommandContext.Case.TryHold(out var caseContext))
			return CommandResult.Cancelled;

		using (caseContext)
		using (var token = ExecutionOp.CreateToken(caseContext))
		{
			// Runs inside the case-scoped operation, so the case stays held until the work
			// finishes.
			return await token.Run(ExecuteInternal, ExecutionHint);
		}
	}

	private async Task<CommandResult> ExecuteInternal(ICaseContext caseContext, IExecutionStatus status)
	{
		status.ThrowIfCancellationRequested();

		// The command is rechecked at execution time, because the case state can change between
		// CanExecute and Execute.
		if (!IsExecutionEnabled
			|| IsValidatedOnExecute && !CanExecuteOverride(caseContext))
			return CommandResult.Cancelled;

		status.Title = DisplayName ?? "";

		var result = await ExecuteOverride(caseContext, status);

		// Errors collected in the status that nobody handled are rethrown together, unless the
		// command was cancelled.
		if (!result.IsCancelled
			&& status.HasErrors
			&& !status.AreExceptionsHandled)
			throw new AggregateException(status.Exceptions);

		return result;
	}

	protected sealed override Task<CommandResult> ExecuteOverride(IExecutionStatus status)
	{
		// Sealed so subclasses must implement the overload that receives the case context.
		throw new NotImplementedException("Call the case-scoped override instead!");
	}

	protected abstract Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status);

	protected CaseScopedOperation ExecutionOp => _executionOp.Value;
}
