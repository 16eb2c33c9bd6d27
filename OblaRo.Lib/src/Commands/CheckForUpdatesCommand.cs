/*
 * Checks the configured release track for application updates, shows them in a dialog, and
 * installs the one the user picks. Retired track names are replaced by the default track, and that
 * change is saved to the settings. With no updates, or when the check fails, the command ends
 * quietly unless the parameter asks for a notice. Declining can record the version as suppressed.
 * After a successful install the application shuts down.
 */
using System.Net;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.ViewModels;
using ICommandContext = OblaRo.Services.ICommandContext;
namespace OblaRo.Commands;

public class CheckForUpdatesCommandParameter
{
	public bool NotifyIfNoUpdates { get; set; }
}

public interface ICheckForUpdatesCommand : ICommand<CheckForUpdatesCommandParameter> { }

/// <summary>
/// Defines a command that updates the application
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ICheckForUpdatesCommand))]
public class CheckForUpdatesCommand : Command<CheckForUpdatesCommandParameter>, ICheckForUpdatesCommand
{
	/// <summary>
	/// Resolved only after a successful install, when the application shuts down.
	/// </summary>
	private readonly Lazy<IOblaRoContext> _oblaRoContext;
	/// <summary>
	/// Called once per run, so each check shows a new view model.
	/// </summary>
	private readonly Func<IAppUpdateViewModel> _updateModelFactory;

	public CheckForUpdatesCommand(
		IUpdatesService updatesService,
		ICommandContext commandContext,
		Func<IAppUpdateViewModel> updateModelFactory,
		Lazy<IOblaRoContext> oblaRoContext)
		: base(commandContext)
	{
		_oblaRoContext = oblaRoContext;
		_updateModelFactory = updateModelFactory;
		UpdatesService = updatesService;
		DisplayName = "Check for Updates";
		ExecutionRequires.ValidLicense = false;
		IsLongRunning = true;
	}

	protected override async Task<CommandResult> ExecuteOverride(CheckForUpdatesCommandParameter? param, IExecutionStatus status)
	{
		var updates = ReadOnlyArray<AppUpdate>.Empty;
		var releaseTrack = CommandContext.AppSettings.Updater.ReleaseTrack;

		try
		{
			// Some release tracks are no longer valid so default to the primary release track to receive updates
			if (DisallowedReleaseTracks.Contains(releaseTrack, StringComparer.OrdinalIgnoreCase))
			{
				releaseTrack = Constants.ReleaseTrackDefault;
				// Saved to the settings, so later checks also use the default track.
				CommandContext.AppSettings.Updater.ReleaseTrack = releaseTrack;
			}

			updates = await UpdatesService.CheckForUpdates(releaseTrack);
			if (updates.Count == 0)
			{
				// The notice is not awaited; if the dialog task faults, the fault is only logged.
				if (param?.NotifyIfNoUpdates ?? false)
				{
					var mbConfig = MessageBox.Info("No updates are available at this time.", "Check for Updates");
					CommandContext.NavigationService.ShowMessageDialog(mbConfig).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
				}
				return CommandResult.Completed;
			}
			else if (!updates.Any(u => u.IsUpgrade && !u.IsSuppressed))
			{
				// If every update is a non-upgrade or is suppressed, the command returns quietly,
				// unless a notice was requested; then the dialog still lists them.
				if (param?.NotifyIfNoUpdates != true)
				{
					return CommandResult.Completed;
				}
			}
		}
		catch (Exception ex)
		{
			// Any failure from the check is logged at info level, and the command still reports
			// Completed.
			Log.Info($"An error occurred while checking for updates: {ex.Message}", LogAspect.App_Update);
			if (param?.NotifyIfNoUpdates ?? false)
			{
				var mbConfig = MessageBox.Info("Unable to check for updates at this time. Please try again later." + Str.Nl2 + "See the log file for details.", "Check for Updates");
				CommandContext.NavigationService.ShowMessageDialog(mbConfig).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
				return CommandResult.Completed;
			}
			return CommandResult.Completed;
		}

		var vm = _updateModelFactory();

		vm.AppUpdates = updates;
		// The list is non-empty here, so the first update is preselected.
		vm.SelectedAppUpdate = updates.FirstOrDefault();

		var result = await vm.ShowDialog();
		var selected = vm.SelectedAppUpdate;

		// Closing the dialog with Cancel, or with nothing selected, ends without installing.
		if (result == DialogResult.Cancel || selected == null)
		{
			CommandContext.Messenger.Notify("Cancelled update.");
			return CommandResult.Cancelled;
		}

		// Choosing No declines the update; with the suppress flag the version is also recorded
		// so it is skipped in later checks.
		if (result == DialogResult.No)
		{
			if (vm.SuppressSelectedAppUpdate)
			{
				var version = selected.Version;
				// A null version is not recorded, and a version already in the list is not added
				// twice.
				if (version != null
					&& !CommandContext.AppSettings.Updater.SuppressedUpdateVersions.Contains(version))
					CommandContext.AppSettings.Updater.SuppressedUpdateVersions.Add(version);

				CommandContext.Messenger.Notify("Skipped update.");

				return CommandResult.Cancelled;
			}

			return CommandResult.Cancelled;
		}

		// execute the update
		try
		{
			await UpdatesService.BeginUpdate(selected, false, status);
		}
		catch (WebException ex)
		{
			// Only download failures of type WebException are caught here; any other exception
			// from BeginUpdate propagates.
			Log.Error("An error occurred while downloading the update." + Str.Nl2 + "Please try again later.", LogAspect.App_Update, ex.ToString());
			return CommandResult.Cancelled;
		}

        // shut down on successful update
        await _oblaRoContext.Value.Shutdown(true);

        return CommandResult.Completed;
    }

    /// <summary>
    /// Compared ignoring case, so "OBLARO-DEV" also counts as disallowed.
    /// </summary>
    private static readonly string[] DisallowedReleaseTracks = ["oblaro-dev", "prosync-beta"];

    private IUpdatesService UpdatesService { get; }
}
