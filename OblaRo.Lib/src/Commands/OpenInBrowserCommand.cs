/*
 * Opens a given URL in the system web browser through the navigation service, which reports
 * progress through the execution status. The caption names the current browser and is rebuilt when
 * the system info reports a change to that name.
 */
using OblaRo.Threading;
using OblaRo.Services;
using System.ComponentModel;

namespace OblaRo.Commands;

public interface IOpenInBrowserCommand : ICommand<string> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IOpenInBrowserCommand))]
public class OpenInBrowserCommand : Command<string>, IOpenInBrowserCommand
{
    private readonly ISystemInfo _system;

    public OpenInBrowserCommand(ISystemInfo system, ICommandContext commandContext)
        : base(commandContext)
    {
        _system = system;
        // The caption follows the system browser name when it changes.
        _system.PropertyChanged += HandleSystemPropertyChanged;

        // Set once here so the caption is right before any change event arrives.
        RefreshDisplayName();
        // Browsing works without a valid license.
        ExecutionRequires.ValidLicense = false;
    }

    protected override async Task<CommandResult> ExecuteOverride(string url, IExecutionStatus status)
    {
        // A null URL ends as Cancelled rather than an error.
        if (url is null)
        {
            return CommandResult.Cancelled;
        }

        await CommandContext.NavigationService.OpenInBrowser(url, status);
        return CommandResult.Completed;
    }

    private void RefreshDisplayName()
    {
        DisplayName = "Open in " + _system.WebBrowserName;
    }

    private void HandleSystemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes are ignored, so the caption is rebuilt only for the browser name.
        if (e.PropertyName == nameof(_system.WebBrowserName))
        {
            RefreshDisplayName();
        }
    }
}
