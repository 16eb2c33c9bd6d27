/*
 * Extends the update flow for Windows by finding OblaRo uninstall commands in the machine registry
 * and by offering a retry when starting an update fails with a cancelled error.
 * GetPreInstallCommand and GetPostInstallCommand decide whether an uninstall is needed. Both lead
 * to the registry search, which accepts only an entry whose version matches the running app.
 */
namespace OblaRo.Services;

using Extensions;
using IO;
using Models;
using OblaRo;
using OblaRo.Threading;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using ViewModels;
using Windows.Win32;

[ServiceRegistration(ServiceInstanceScope.Singleton, typeof(IUpdatesService))]
public class WindowsUpdatesService : UpdatesService
{
	private readonly INavigationService _nav;

	public WindowsUpdatesService(Func<IAppUpdateConfirmViewModel> confirmModel, INavigationService nav, Lazy<IOblaRoContext> oblaRoContext) : base(confirmModel, oblaRoContext)
	{
		this._nav = nav;
	}

	protected override string GetPostInstallCommand(AppUpdate update)
	{
		// Only .msi updates get a post-install command, and it is the bundle's quiet uninstall
		// string, with no package fallback.
		if (!PathHelper.HasExtension(update.Filename, ".msi"))
			return null;

		return this.GetUninstallString();
	}

	public override async Task BeginUpdate(AppUpdate update, bool keepExistingDownloads, IExecutionStatus status)
	{
		try
		{
			await base.BeginUpdate(update, keepExistingDownloads, status);
		}
		catch (Win32Exception ex) when (ex.NativeErrorCode == Win32ErrorCodes.ERROR_CANCELLED)
		{
			// Per the message shown, this error comes from the permission prompt being declined.
			var cancelError = MessageBox.Warning($"The installation can't continue because permission wasn't granted." +
				$"{Str.Nl2}If you are shown a popup requesting permission for OblaRo Setup to make changes to your computer, click Yes to allow the install to proceed." +
				$"{Str.Nl2}Do you want to try the update again?",
				HeaderText: "Update Error", YesText: "Try Again");

			cancelError.IsCancelOptionVisible = true;
			cancelError.ButtonOrder = MessageBoxButtonOrder.CancelDefault;

			var result = await this._nav.ShowMessageDialog(cancelError);
			// Try Again calls BeginUpdate again and keeps the existing downloads, so each further
			// refusal adds one more nested call. Any other answer turns into
			// OperationCanceledException.
			if (result == DialogResult.Yes)
			{
				await this.BeginUpdate(update, true, status);
			}
			else
			{
				throw new OperationCanceledException();
			}
		}
	}

	protected override string GetPreInstallCommand(AppUpdate update)
	{
		// Only an .exe downgrade needs a pre-install uninstall. An .exe upgrade or any .msi update
		// returns null.
		if (!update.IsDowngrade || !PathHelper.HasExtension(update.Filename, ".exe"))
			return null;

		return GetUninstallString(fallbackToPackage: true);
	}

	private string GetUninstallString(bool fallbackToPackage = false)
	{
		// All bundle entries in both the native and Wow6432Node views are tried before any package
		// entry.
		string[] uninstallKeyNames = ["SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall"];
		foreach (var keyName in uninstallKeyNames)
		{
			// A missing key gives null, which the search treats as having no entries.
			using var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyName);
			var bundleCommand = GetBundleUninstallString(regKey);
			if (!string.IsNullOrEmpty(bundleCommand))
				return bundleCommand;
		}

		if (fallbackToPackage)
		{
			foreach (var keyName in uninstallKeyNames)
			{
				using var regKey2 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyName);
				var packageCommand = GetPackageUninstallString(regKey2);
				if (!string.IsNullOrEmpty(packageCommand))
					return packageCommand;
			}
		}

		return null;
	}

	private string GetBundleUninstallString(Microsoft.Win32.RegistryKey regKey) => GetUninstallString(regKey, "BundleVersion", "QuietUninstallString");

	private string GetPackageUninstallString(Microsoft.Win32.RegistryKey regKey)
	{
		var uninstallString = GetUninstallString(regKey, "DisplayVersion", "UninstallString");
		// For example, "MsiExec.exe /I{X}" becomes "MsiExec.exe /passive /x "{X}"". Replace
		// changes every case-sensitive "/I" in the string.
		if (uninstallString?.StartsWith("MsiExec.exe /I{") == true)
		{
			uninstallString = uninstallString.Replace("/I", "/passive /x \"") + "\"";
		}

		return uninstallString;
	}

	/// <summary>
	/// Returns the command only for an entry named exactly OblaRo whose version matches the
	/// running app; other versions are skipped.
	/// </summary>
	private string GetUninstallString(Microsoft.Win32.RegistryKey regKey, string versionName, string uninstallName)
	{
		var searchFor = "OblaRo";
		if (regKey == null)
			return null;

		foreach (var subKeyName in regKey.GetSubKeyNames())
		{
			using var subKey = regKey.OpenSubKey(subKeyName);
			// Subkeys that fail to open are also skipped.
			if (subKey?.GetValue("DisplayName")?.ToString() != searchFor)
				continue;

			var versionStr = subKey.GetValue(versionName)?.ToString();
			var uninstallCommand = subKey.GetValue(uninstallName)?.ToString();

			var hasVersionString = !string.IsNullOrEmpty(versionStr);
			var hasUninstallCommand = !string.IsNullOrEmpty(uninstallCommand);
			// Both values must be present and the version must parse. The first matching subkey,
			// in GetSubKeyNames order, wins.
			if (hasVersionString && hasUninstallCommand && Version.TryParse(versionStr, out var currentVersion) && currentVersion.IsEquivalent(((IAppContext)this.OblaRoContext).Version))
			{
				return uninstallCommand;
			}
		}
		return null;
	}
}
