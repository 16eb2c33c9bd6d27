using OblaRo.Extensions;
using OblaRo.Licensing;
using OblaRo.Messaging;
using OblaRo.Threading;
using System;
using System.Threading.Tasks;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands
{
  #region Command

  /// <summary>
  /// An <see cref="ICommand"/> implementation base that internally tracks the command execution and operation state.
  /// </summary>
  /// <typeparam name="TParameter">The <see cref="Type"/> of parameter passed to the command.</typeparam>
  /// <seealso cref="ICommand{TParameter}"/>
  /// <seealso cref="Command"/>
  public abstract class Command<TParameter> : CommandBase, ICommand<TParameter> where TParameter : class
  {
    #region Protected Methods

    protected abstract Task<CommandResult> ExecuteOverride(TParameter parameter, IExecutionStatus progress);

    #endregion

    #region Constructors

    protected Command(ICommandContext commandContext) : base(commandContext) { }

    #endregion

    #region ICommandBase Implementation

    /// <summary>
    /// Determines whether this instance is in a state where it can be executed.
    /// </summary>
    /// <returns><c>true</c> if this instance can execute, <c>false</c> if not.</returns>
    public sealed override bool CanExecute()
    {
      // Passes null, so the parameterless checks go through the same preparation and validation
      // path as a parameterised call.
      return CanExecute(default);
    }

    /// <summary>
    /// Executes the <see cref="ICommand"/>.
    /// </summary>
    public sealed override Task<CommandResult> Execute()
    {
      return Execute(default);
    }

    bool System.Windows.Input.ICommand.CanExecute(object? parameter)
    {
      // A parameter of another type arrives as null rather than throwing, so TryPrepareParameter
      // and CanExecuteOverride must accept null.
      return CanExecute(parameter as TParameter);
    }

    void System.Windows.Input.ICommand.Execute(object? parameter)
    {
      // The UI entry point cannot await, so a faulted task is routed to the background-operation
      // log instead of being lost.
      Execute(parameter as TParameter).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    #endregion

    #region ICommand Implementation

    /// <summary>
    /// Determines whether this instance can execute with the specified parameter.
    /// </summary>
    /// <param name="parameter">The command execution parameter.</param>
    /// <returns><c>true</c> if this instance can execute, <c>false</c> if not.</returns>
    public bool CanExecute(TParameter? parameter)
    {
      // CanExecute is polled by the UI; any exception is logged and reported as false so a faulty
      // check only disables the command.
      try
      {
        if (!IsExecutionEnabled) return false;

        if (TryPrepareParameter(ref parameter)) return CanExecuteOverride(parameter);
      }
      catch (Exception ex)
      {
        Log.Handle(ex, LogAspect.Command_Execution);
      }

      return false;
    }

    /// <summary>
    /// Executes the <see cref="ICommand"/>.
    /// </summary>
    /// <param name="parameter">The command execution parameter.</param>
    public async Task<CommandResult> Execute(TParameter? parameter)
    {
      // Checked before OnExecuteBegin, so a rejected call is not logged and does not reset
      // LastExecutionTime or the repeat delay.
      if (!IsExecutionEnabled || !HasExecutionBufferElapsed) return CommandResult.Cancelled;

      try
      {
        OnExecuteBegin();

        // Taken after the begin log and before the tracked work, and passed to the activity log as
        // the start of the run.
        var begin = DateTime.UtcNow;

        var result = await ExecuteInternal(parameter);

        await OnResult(result, begin);

        return result;
      }
      catch (OperationCanceledException ex)
      {
        OnException(ex);

        return CommandResult.Cancelled;
      }
      catch (Exception ex)
      {
        OnException(ex);

        Log.Handle(ex, LogAspect.Command_Execution);

        return CommandResult.FromHandledException(ex);
      }
      finally
      {
        // Runs on every path that got past the first check, so a failed or cancelled run still
        // starts the repeat delay.
        OnExecuteEnd();
      }
    }


    protected virtual async Task<CommandResult> ExecuteInternal(TParameter? parameter)
    {
      // A fresh token per run; disposing it at the end of the using scope closes the tracked work
      // item even when the run throws.
      using var token = DefaultExecutionOp.CreateToken(false);

      return await token.Run(parameter, ExecuteInternal, ExecutionHint, 0);
    }

    private async Task<CommandResult> ExecuteInternal(TParameter? parameter, IExecutionStatus status)
    {
      // The work may start later on another dispatcher, so cancellation, enabled state and
      // validity are checked again here.
      status.ThrowIfCancellationRequested();

      // Preparation runs again even after CanExecute, so it must return the same answer when
      // called twice; validation is skipped when IsValidatedOnExecute is false.
      if (!IsExecutionEnabled || !TryPrepareParameter(ref parameter) || IsValidatedOnExecute && !CanExecuteOverride(parameter))
      {
        return CommandResult.Cancelled;
      }

      status.Title = DisplayName ?? string.Empty;

      var result = await ExecuteOverride(parameter, status); // Need to await here so all exceptions are in this method's context (for token)

      // Errors collected on the status but not marked handled become an exception, which Execute
      // turns into a failed result; a cancelled result suppresses them.
      if (!result.IsCancelled && status.HasErrors && !status.AreExceptionsHandled)
      {
        throw new AggregateException(status.Exceptions);
      }

      return result;
    }

    protected virtual bool TryPrepareParameter(ref TParameter? parameter)
    {
      return true;
    }

    protected virtual bool CanExecuteOverride(TParameter? parameter)
    {
      return true;
    }

    #endregion
  }

  /// <summary>
  /// An <see cref="ICommand"/> implementation base that internally tracks the command execution and operation state.
  /// </summary>
  /// <seealso cref="ICommand{TParameter}"/>
  /// <seealso cref="Command"/>
  public abstract class Command : CommandBase, ICommand
  {
    #region Protected Methods

    protected abstract Task<CommandResult> ExecuteOverride(IExecutionStatus status);

    #endregion

    #region Constructors

    protected Command(ICommandContext commandContext) : base(commandContext) { }

    #endregion

    #region ICommandBase Implementation

    bool System.Windows.Input.ICommand.CanExecute(object? parameter)
    {
      return CanExecute();
    }

    void System.Windows.Input.ICommand.Execute(object? parameter)
    {
      Execute().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    #endregion

    #region ICommand Implementation

    /// <summary>
    /// Determines whether this instance can execute.
    /// </summary>
    /// <returns><c>true</c> if this instance can execute, <c>false</c> if not.</returns>
    public sealed override bool CanExecute()
    {
      try
      {
        if (!IsExecutionEnabled) return false;

        // Unlike the generic form there is no parameter preparation step here, only the enabled
        // state and the override.
        return CanExecuteOverride();
      }
      catch (Exception ex)
      {
        Log.Handle(ex, LogAspect.Command_Execution);
      }

      return false;
    }

    /// <summary>
    /// Executes the <see cref="ICommand"/>.
    /// </summary>
    public sealed override async Task<CommandResult> Execute()
    {
      // Same gate as the generic Execute: a call within the repeat delay returns Cancelled without
      // logging or touching LastExecutionTime.
      if (!IsExecutionEnabled || !HasExecutionBufferElapsed) return CommandResult.Cancelled;

      try
      {
        OnExecuteBegin();

        var begin = DateTime.UtcNow;

        var result = await ExecuteInternal();

        await OnResult(result, begin);

        return result;
      }
      catch (OperationCanceledException ex)
      {
        OnException(ex);

        return CommandResult.Cancelled;
      }
      catch (Exception ex)
      {
        OnException(ex);

        Log.Handle(ex, LogAspect.Command_Execution);

        return CommandResult.FromHandledException(ex);
      }
      finally
      {
        OnExecuteEnd();
      }
    }

    protected virtual async Task<CommandResult> ExecuteInternal()
    {
      using var token = DefaultExecutionOp.CreateToken(false);

      return await token.Run(ExecuteInternal, ExecutionHint);
    }

    private async Task<CommandResult> ExecuteInternal(IExecutionStatus status)
    {
      status.ThrowIfCancellationRequested();

      if (!IsExecutionEnabled || IsValidatedOnExecute && !CanExecuteOverride())
      {
        return CommandResult.Cancelled;
      }

      status.Title = DisplayName ?? string.Empty;

      var result = await ExecuteOverride(status); // Need to await here so all exceptions are in this method's context (for token)

      if (!result.IsCancelled && status.HasErrors && !status.AreExceptionsHandled)
      {
        throw new AggregateException(status.Exceptions);
      }

      return result;
    }

    protected virtual bool CanExecuteOverride()
    {
      return true;
    }

    #endregion
  }

  #endregion
}
