using System;
using System.Threading.Tasks;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Commands;


/// <summary>
/// Interface for the <see cref="FeatureNotImplementedCommand"/>.
/// </summary>
public interface IFeatureNotImplementedCommand : ICommand<string> { }

/// <summary>
/// Simple message box notifying the user that the feature they are
/// trying to call is not yet implemented.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IFeatureNotImplementedCommand))]
public class FeatureNotImplementedCommand : Command<string>, IFeatureNotImplementedCommand
{
  // [.ctor]
  public FeatureNotImplementedCommand(ICommandContext commandContext)
    : base(commandContext)
  {
    DisplayName = "Feature Not Implemented";
  }


  protected override async Task<CommandResult> ExecuteOverride(string parameter, IExecutionStatus status)
  {
    // The parameter is shown below a blank line, so callers should pass a readable feature name.
    await this.CommandContext.NavigationService.ShowMessageDialog(
      $"This feature is not yet available:{Environment.NewLine}{Environment.NewLine}{parameter}",
      "Not Implemented"
    );

    return CommandResult.Completed;
  }

}
