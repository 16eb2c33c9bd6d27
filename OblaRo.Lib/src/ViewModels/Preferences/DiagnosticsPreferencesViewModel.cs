/*
 * Backs the log preferences pane. It offers four log levels, loads the stored level and size limit
 * from the diagnostics settings, and writes them back on save. The size limit is shown as one
 * total in megabytes, built from the per-file size times the file count, and is saved by turning
 * that total back into a file count. IsDirty runs the same save logic against a clone and compares
 * the clone with the live settings.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Services;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.ViewModels;
using Autofac;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Preferences;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IDiagnosticsPreferencesViewModel))]
public sealed class DiagnosticsPreferencesViewModel :
	PreferencesPaneViewModelBase,
	IDiagnosticsPreferencesViewModel
{
	private readonly ILogger _logger;
	private ItemViewModel<IBoxed<LogLevel>>? _selectedLogLevel;
	private int _logFileMaxMegabytes;
	private string? _logFilePath;

	public ObservableList<ItemViewModel<IBoxed<LogLevel>>> LogLevels { get; } =
		new();

	public DiagnosticsPreferencesViewModel(
		ILogger logger,
		IPreferencesViewModelContext viewModelContext)
		: base(viewModelContext)
	{
		_logger = logger;

		DisplayName = "Log";

		// These are the only levels the pane offers. Reload selects from this list by value, so a
		// stored level outside these four leaves nothing selected.
		LogLevels.SetItems(
			ReadOnlyArray.ToReadOnly(new[]
			{
				new ItemViewModel<IBoxed<LogLevel>>(
					Boxed.Box(LogLevel.None),
					"None",
					this.ViewModelContext),
				new ItemViewModel<IBoxed<LogLevel>>(
					Boxed.Box(LogLevel.Error),
					"Errors",
					this.ViewModelContext),
				new ItemViewModel<IBoxed<LogLevel>>(
					Boxed.Box(LogLevel.Warning),
					"Warnings",
					this.ViewModelContext),
				new ItemViewModel<IBoxed<LogLevel>>(
					Boxed.Box(LogLevel.Information),
					"Information",
					this.ViewModelContext)
			}));
	}

	// ---------------------------------------------------------
	// Setting Defaults
	// ---------------------------------------------------------

	public async Task SetLogFileMaxSizeDefault()
	{
		var diag = (await GetDefaults()).Diagnostics;
		LogFileMaxMegabytes = (int)diag.LogFileMaxSizeEach.Megabytes * diag.LogFileMaxCount;
	}

	// ---------------------------------------------------------

	public override Task Reload(bool reloadCaseSettings)
	{
		return TaskHelper.InvokeAndReturnAsTask(() =>
		{
			var diag = AppSettings.Diagnostics;

			SelectedLogLevel = LogLevels.SingleOrDefault(l => l.Item.Value == diag.LogLevel);
			// The cast applies to Megabytes before the multiply. A per-file size of 10 MB with a
			// count of 5 therefore shows as 50.
			LogFileMaxMegabytes = (int)diag.LogFileMaxSizeEach.Megabytes * diag.LogFileMaxCount;
			LogFilePath = ViewModelContext.Paths.Log;
		});
	}

	public override bool Validate()
	{
		return true;
	}

	public override Task SaveChanges()
	{
		return SaveChangesInternal(OblaRoContext.AppSettings.Diagnostics);
	}

	private async Task SaveChangesInternal(DiagnosticSettings settings)
	{
		// When nothing is selected, LogLevel.None is saved.
		settings.LogLevel = SelectedLogLevel?.Item.Value ?? LogLevel.None;

		// Floor keeps whole files only. With 10 MB per file, a total of 55 still gives 5 files,
		// and a total of 25 gives 2.
		var desiredMaxCount =
			(int)Math.Floor((double)LogFileMaxMegabytes / settings.LogFileMaxSizeEach.Megabytes);

		if (desiredMaxCount != settings.LogFileMaxCount)
		{
			settings.LogFileMaxCount = desiredMaxCount;
			// Log files are rolled only for the live settings object. The clone passed in by
			// IsDirty gets the new count without touching any log files.
			if (settings == OblaRoContext.AppSettings.Diagnostics)
			{
				// The roll runs as a thread-pool task, and the save awaits it.
				await Task.Run(() =>
				{
					_logger.RollLogFiles();
				});
			}
		}
	}

	public override async Task<bool> IsDirty()
	{
		var originalSettings = OblaRoContext.AppSettings.Diagnostics;
		var currentSettings = originalSettings.Clone(true);

		await SaveChangesInternal(currentSettings);

		var areEquivalent = originalSettings.IsEquivalent(currentSettings);

		return !areEquivalent;
	}

	// ---------------------------------------------------------
	// Actions
	// ---------------------------------------------------------

	public Task HandleOpenLogFileLocationClick()
	{
		return Commands.OpenInFilesystem.Execute(ViewModelContext.Paths.Log);
	}
	// ---------------------


	// ---------------------------------------------------------
	// Properties : Public
	// ---------------------------------------------------------

	public string? LogFilePath
	{
		get => _logFilePath;
		set => Notifier.SetProperty(ref _logFilePath, value);
	}
	// ---------------------


	public int LogFileMaxMegabytes
	{
		get => _logFileMaxMegabytes;
		// Values below 1 are stored as 1.
		set => Notifier.SetProperty(ref _logFileMaxMegabytes, Math.Max(value, 1));
	}
	// ---------------------


	public ItemViewModel<IBoxed<LogLevel>>? SelectedLogLevel
	{
		get => _selectedLogLevel;
		set => Notifier.SetProperty(ref _selectedLogLevel, value);
	}
	// ---------------------

}
