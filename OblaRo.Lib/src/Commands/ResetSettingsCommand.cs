/*
 * Asks for confirmation, then replaces all application settings with their defaults and saves
 * them. A progress-only dialog shows while that runs, and a final message follows. When a case is
 * open and any of its media folders are remapped, the confirmation warns that those folder paths
 * are kept.
 */
using OblaRo.Extensions;
using OblaRo.Threading;
using OblaRo.Services;
using OblaRo.ViewModels;

namespace OblaRo.Commands;

/******************************************************************************/
public interface IResetSettingsCommand : ICommand { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IResetSettingsCommand))]
public class ResetSettingsCommand : Command, IResetSettingsCommand
{
    /**************************************************************************/
    public ResetSettingsCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Reset Settings";
        
        // Needs to work without a license
        ExecutionRequires.ValidLicense = false;
    }
    
    /**************************************************************************/
    protected override async Task<CommandResult> ExecuteOverride(
        IExecutionStatus status)
    {
        var confirmDialog = CommandContext.NavigationService.CreateMessageDialog(null);
        var prompt  = "Are you sure you want to reset all settings?" + Str.Nl2 +
            "Once the settings have been reset they can't be restored.";

        // TryHold succeeds only when a case is available; with no case the extra warning is not
        // added.
        if (CommandContext.Case.TryHold(out var c))
        {
            if (c.CasePaths.IsRemapped(CaseFolder.Audiovisuals) ||
                c.CasePaths.IsRemapped(CaseFolder.Documents)    ||
                c.CasePaths.IsRemapped(CaseFolder.SynchedVideos))
            {
                prompt += Str.Nl2 + "This will not reset the custom folder " +
                    "paths for the current case.";
            }
        }

        confirmDialog.Configure(
            prompt,
            "Reset Settings", 
            "Reset All Settings",
            "Cancel");

        confirmDialog.Icon = MessageBoxIcon.Question;

        var response = await confirmDialog.ShowDialog();
        if (response != DialogResult.Yes)
            return CommandResult.Cancelled;

        var pleaseWait = CommandContext.NavigationService.CreateMessageDialog(null);

        pleaseWait.Configure(
            "Resetting settings to defaults...",
            "Reset All Settings");

        pleaseWait.Icon = MessageBoxIcon.Info;
        pleaseWait.ProgressBarVisible = true;
        // The dialog offers no answer buttons; it is closed from code by TryClose below.
        pleaseWait.IsNoOptionVisible = false;
        pleaseWait.IsYesOptionVisible = false;
        pleaseWait.IsCancelOptionVisible = false;

        // The wait dialog is started but not awaited, so it stays open while the reset runs;
        // HandleFaulted logs a fault rather than leaving it unobserved.
        pleaseWait.ShowDialog().HandleFaulted(LogAspect.Tasks_BackgroundOperation);

        // Defaults are loaded first and then saved, so the stored settings are the defaults and
        // not the previous values.
        await CommandContext.AppSettings.LoadDefaults();
        await CommandContext.AppSettings.Save();

        await pleaseWait.TryClose();

        await CommandContext.NavigationService.ShowMessageDialog(
            "All settings have been reset.",
            "Reset All Settings");

        return CommandResult.Completed;
    }
}
