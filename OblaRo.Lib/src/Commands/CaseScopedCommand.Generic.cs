using OblaRo.Threading;
using ICommandContext = OblaRo.Services.ICommandContext;
using ICaseContext = OblaRo.Services.ICaseContext;
namespace OblaRo.Commands;

/// <summary>
/// Defines a command that executes within a case-scoped operation.
/// </summary>
public abstract class CaseScopedCommand<TParameter> : Command<TParameter>
	where TParameter : class
{
	/// <summary>
	/// Lazy for the same reason as the parameterless version: DisplayName is not yet set while the
	/// base constructor runs.
	/// </summary>
	private readonly Lazy<CaseScopedOperation> _executionOp;

	/// <summary>
	/// Initializes a new instance of the <see cref="CaseScopedCommand{TParameter}"/> class with the specified options.
	/// </summary>
	/// <param name="commandContext">
	/// The command context
	/// </param>
	public CaseScopedCommand(ICommandContext commandContext) : base(commandContext)
	{
		InvalidatesWhen.CaseChanged = true;

		_executionOp = new Lazy<CaseScopedOperation>(() => new CaseScopedOperation(DisplayName, Dispatcher, CommandContext.WorkList));
	}

	/// <summary>
	/// Additionally evaluates whether the command can execute based on the specified parameter and the state of the case.
	/// </summary>
	/// <param name="parameter">
	/// The parameter passed to CanExecute
	/// </param>
	/// <param name="caseContext">
	/// The current non-null <see cref="ICaseContext"/>
	/// </param>
	protected virtual bool CanExecuteOverride(TParameter parameter, ICaseContext caseContext)
	{
		return true;
	}

	/// <summary>
	/// Evaluates whether the command can currently execute based on passed-in parameter and the current state of the application.
	/// </summary>
	/// <param name="parameter">
	/// The parameter passed to CanExecute
	/// </param>
	/// <returns>
	/// True if CanExecuteOverride returns true and there is a current case, false otherwise.
	/// </returns>
	/// <remarks>
	/// CanExecuteOverride(TParameter,ICaseContext) will only be invoked if there is a non-null <see
	/// cref="ICaseContext"/>
	/// .
	/// </remarks>
	protected sealed override bool CanExecuteOverride(TParameter parameter)
	{
		// Without an open case the parameter is never inspected and the command is disabled.
		if (!CommandContext.Case.TryHold(out var caseContext))
			return false;

		using (caseContext)
			return CanExecuteOverride(parameter, caseContext);
	}

	/// <summary>
	/// Executes this command using the specified parameter. Invoked from ExecuteAsync.
	/// </summary>
	protected override async Task<CommandResult> ExecuteInternal(TParameter parameter)
	{
		if (!CommandContext.Case.TryHold(out var caseContext))
			return CommandResult.Cancelled;

		using (caseContext)
		using (var token = ExecutionOp.CreateToken(caseContext))
		{
			// The parameter travels through the operation token, so the case stays held for the
			// whole run.
			return await token.Run(parameter, ExecuteInternal, ExecutionHint);
		}
	}

	private async Task<CommandResult> ExecuteInternal(TParameter parameter, ICaseContext caseContext, IExecutionStatus status)
	{
		status.ThrowIfCancellationRequested();

		// Parameter preparation happens before validation, so CanExecuteOverride receives the
		// prepared value; a failed preparation cancels.
		if (!IsExecutionEnabled
			|| !TryPrepareParameter(ref parameter)
			|| IsValidatedOnExecute && !CanExecuteOverride(parameter, caseContext))
			return CommandResult.Cancelled;

		status.Title = DisplayName ?? "";

		var result = await ExecuteOverride(parameter, caseContext, status);

		// Unhandled errors recorded in the status become an AggregateException, but a cancelled
		// result suppresses them.
		if (!result.IsCancelled
			&& status.HasErrors
			&& !status.AreExceptionsHandled)
			throw new AggregateException(status.Exceptions);

		return result;
	}

	/// <summary>
	/// Sealed and throwing, so every execution goes through the case-aware overload.
	/// </summary>
	protected sealed override Task<CommandResult> ExecuteOverride(TParameter parameter, IExecutionStatus status)
	{
		throw new NotImplementedException("Call the case-scoped override instead!");
	}

	protected abstract Task<CommandResult> ExecuteOverride(TParameter parameter, ICaseContext caseContext, IExecutionStatus status);

	protected CaseScopedOperation ExecutionOp => _executionOp.Value;
}
