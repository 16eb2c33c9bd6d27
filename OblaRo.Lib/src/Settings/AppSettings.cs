/*
 * Gathers the application's eighteen settings sections into one object that is reset, loaded,
 * compared, copied and saved as a whole. Loading applies its sources in a fixed order: built-in
 * section defaults, then Globals.SetSkuDefaults, then a machine defaults file, a user defaults
 * file, the local settings file, and last the file named in General.SettingsFilePath. Each source
 * is copied over the state left by the previous ones. Files are read and written as XML through
 * AppSettingsDto on the thread pool. Each load attempt also pushes the UI scale and the keyboard
 * navigation flag into Globals.
 */
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Utils;

namespace OblaRo.Settings
{
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IAppSettings))]
	public abstract class AppSettings : SettingsBase<AppSettings>, IAppSettings
	{
		/// <summary>
		/// Each section is created once with the object and has no setter, so loading and copying
		/// write into these instances rather than replacing them.
		/// </summary>
		public AudiovisualSettings Audiovisuals { get; } = new();
		public DatabaseSettings Database { get; } = new();
		public DesignationSettings Designations { get; } = new();
		public DiagnosticSettings Diagnostics { get; } = new();
		public ExportSettings Export { get; } = new();
		public ImportSettings Import { get; } = new();
		public LicenseSettings Licensing { get; } = new();
		public MediaBarSettings MediaBar { get; } = new();
		public PresentationSettings Presentation { get; } = new();
		public PrintSettings Printing { get; } = new();
		public RegistrationSettings MediaRegistration { get; } = new();
		public ReportSettings Reporting { get; } = new();
		public FileBrowserSettings FileBrowser { get; } = new();
		public ImageStamperSettings ImageStamper { get; } = new();
		public ProSyncSettings ProSync { get; } = new();
		public GeneralSettings General { get; } = new();
		public UpdaterSettings Updater { get; } = new();
		public UserInterfaceSettings UserInterface { get; } = new();
		
		protected IOblaRoContext OblaRoContext { get; }
		protected IFileManager FileManager => OblaRoContext.FileManager;
		
		public ISettingsSerializer Serializer { get; }
		
		public AppSettings(ISettingsSerializer serializer, IOblaRoContext oblaRoContext)
		{
			Serializer = serializer;
			OblaRoContext = oblaRoContext;
		}

		/// <summary>
		/// Explicit interface members forward to the base Clone and CloneEmpty, so a caller holding
		/// IAppSettings gets an IAppSettings back.
		/// </summary>
		IAppSettings ICanClone<IAppSettings>.Clone(bool deepCopy)
			=> Clone(deepCopy);

		IAppSettings IAppSettings.CloneEmpty()
			=> CloneEmpty();
		
		public async Task LoadDefaults()
		{
			// Every section is reset first, and Globals.SetSkuDefaults adjusts that result before
			// any defaults file is read.
			SetDefaults();
			Globals.SetSkuDefaults(this);

			// The machine file is applied before the user file, so a value present in both ends up
			// as the user's.
			if(File.Exists(OblaRoContext.Paths.DefaultSettingsMachine))
				await Load(OblaRoContext.Paths.DefaultSettingsMachine);
			
			if(File.Exists(OblaRoContext.Paths.DefaultSettingsUser))
				await Load(OblaRoContext.Paths.DefaultSettingsUser);
		}

		public override void SetDefaults()
		{
			Audiovisuals.SetDefaults();
			Database.SetDefaults();
			Designations.SetDefaults();
			Diagnostics.SetDefaults();
			Export.SetDefaults();
			Import.SetDefaults();
			Licensing.SetDefaults();
			MediaBar.SetDefaults();
			Presentation.SetDefaults();
			Printing.SetDefaults();
			MediaRegistration.SetDefaults();
			Reporting.SetDefaults();
			FileBrowser.SetDefaults();
			ImageStamper.SetDefaults();
			ProSync.SetDefaults();
			General.SetDefaults();
			Updater.SetDefaults();
			UserInterface.SetDefaults();
		}

		/// <summary>
		/// Sealed, so subclasses extend copying through the IAppSettings overload below, which
		/// every AppSettings copy reaches.
		/// </summary>
		public sealed override void CopyTo(AppSettings destination, bool deepCopy = false)
			=> CopyTo((IAppSettings)destination, deepCopy);

		/// <summary>
		/// Copies section by section into the destination's own section objects and hands deepCopy
		/// to each section unchanged.
		/// </summary>
		public virtual void CopyTo(IAppSettings destination, bool deepCopy = false)
		{
			Audiovisuals.CopyTo(destination.Audiovisuals, deepCopy);
			Database.CopyTo(destination.Database, deepCopy);
			Designations.CopyTo(destination.Designations, deepCopy);
			Diagnostics.CopyTo(destination.Diagnostics, deepCopy);
			Export.CopyTo(destination.Export, deepCopy);
			Import.CopyTo(destination.Import, deepCopy);
			Licensing.CopyTo(destination.Licensing, deepCopy);
			MediaBar.CopyTo(destination.MediaBar, deepCopy);
			Presentation.CopyTo(destination.Presentation, deepCopy);
			Printing.CopyTo(destination.Printing, deepCopy);
			MediaRegistration.CopyTo(destination.MediaRegistration, deepCopy);
			Reporting.CopyTo(destination.Reporting, deepCopy);
			FileBrowser.CopyTo(destination.FileBrowser, deepCopy);
			ImageStamper.CopyTo(destination.ImageStamper, deepCopy);
			ProSync.CopyTo(destination.ProSync, deepCopy);
			General.CopyTo(destination.General, deepCopy);
			Updater.CopyTo(destination.Updater, deepCopy);
			UserInterface.CopyTo(destination.UserInterface, deepCopy);
		}

		/// <summary>
		/// Only seven sections are compared, and the tolerance is not passed to them, so
		/// differences limited to sections such as Audiovisuals or Export still count as
		/// equivalent; the first mismatch returns false.
		/// </summary>
		public override bool IsEquivalent(object other, Tolerance tolerance)
		{
			if(!(other is AppSettings settings))
				return false;

			if(!settings.Diagnostics.IsEquivalent(Diagnostics))
				return false;
			
			if(!settings.Database.IsEquivalent(Database))
				return false;
			
			if(!settings.Presentation.IsEquivalent(Presentation))
				return false;
			
			if(!settings.ProSync.IsEquivalent(ProSync))
				return false;
			
			if(!settings.General.IsEquivalent(General))
				return false;

			if(!settings.Updater.IsEquivalent(Updater))
				return false;
			
			if(!settings.UserInterface.IsEquivalent(UserInterface))
				return false;
			
			return true;
		}

		public async Task Load()
		{
			await LoadDefaults();
			await Load(FileManager.Paths.LocalSettings);

			// Checked only after the local file has loaded, so the local file can supply this
			// path, and the named file is then applied last.
			if(General.SettingsFilePath is not null)
				await Load(General.SettingsFilePath);
		}
		
		/// <summary>
		/// A missing path is skipped without an error, a file that fails to parse or copy only logs
		/// a warning, and cancellation is swallowed, so none of these cases throws.
		/// </summary>
		public async Task Load(string path)
		{
			try
			{
				await Task.Run(() =>
				{
					if(FileManager.IsFile(path))
					{
						try
						{
							AppSettingsDto settingsDto = XmlUtil.Load<AppSettingsDto>(path);
							settingsDto.CopyTo(this);
						}
						catch(Exception ex)
						{
							Log.Warning("Failed to load settings.", LogAspect.Settings, ex.ToString());
						}
					}
				
					// Also runs when the file is missing or failed to load, so Globals pick up the
					// current UI settings after every load attempt.
					Globals.UIScale = UserInterface.UIScale;
					Globals.IsFullKeyboardNavigationEnabled = UserInterface.IsFullKeyboardNavigationEnabled;
				});
			}
			catch (OperationCanceledException)
			{
			}
		}

		public async Task Save()
		{
			await Save(FileManager.Paths.LocalSettings);

			if(General.SettingsFilePath is not null)
				await Save(General.SettingsFilePath);
				
			// Sent after both writes, whether or not either of them succeeded; Save(path) only
			// logs its own outcome.
			OblaRoContext.AppMessenger.Notify("Preferences saved.");
		}

		public async Task Save(string path)
		{
			// Becomes true only when the background write returns normally. A cancellation leaves
			// it false and logs the warning below, while any other exception reaches the caller
			// before either log line runs.
			bool didSave = false;

			try
			{
				await Task.Run(() =>
				{
					AppSettingsDto settingsDto = new(this);
					XmlUtil.Save(settingsDto, path, FileManager);
				});

				didSave = true;
			}
			catch (OperationCanceledException)
			{
			}
			if(didSave)
				Log.Info($"Saved settings to '{path}'.", LogAspect.Settings);
			else
				Log.Warning($"Could not save settings to '{path}'.", LogAspect.Settings);
		}
	
		protected override void FillSerializableFields(IDataFields fields)
		{
			// Base fields are registered first; these three sections are added with getters only.
			base.FillSerializableFields(fields);

			fields.ForType<AppSettings>()
				.Add(nameof(Audiovisuals), r => r.Audiovisuals)
				.Add(nameof(Database), r => r.Database)
				.Add(nameof(Designations), r => r.Designations);
		}
	}
}
