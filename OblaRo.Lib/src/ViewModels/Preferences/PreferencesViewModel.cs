/*
 * Runs the preferences dialog, which holds nine preference panes, shows one of them at a time, and
 * handles saving, resetting, reloading, importing and exporting of settings. The panes sit in one
 * fixed list, and every bulk operation walks that list in order. The SelectedPaneModel setter
 * flips pane visibility so that only the selected pane is shown. Import and export move a package
 * file that can hold case highlighters, case settings and the preferences file. The user picks the
 * parts in an options dialog, and those choices are remembered in the app settings. Each import or
 * export holds the open case context, if there is one, and disposes it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;

using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Properties;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Transcripts;
using OblaRo.IO.Formats;


// NOTES
// Each ViewModel has a SaveChanges() method.
// Success messages are handled in PreferencesViewModel to show one single message
// after all changes have been saved.
namespace OblaRo.ViewModels.Preferences
{
  /// <summary>
  /// Registered as IPreferencesViewModel with an instance-per-dependency scope.
  /// </summary>
  [ServiceRegistration (ServiceInstanceScope.InstancePerDependency, typeof (IPreferencesViewModel))]
  public class PreferencesViewModel : DialogViewModelBase, IPreferencesViewModel
  {
    /// <summary>
    /// Panes in a fixed order, which is the order used by IsDirty, SaveChanges, Reload, HidePanes
    /// and the ShowAdvancedSettings propagation.
    /// </summary>
    private readonly IReadOnlyCollection<IPreferencesPaneViewModel> _models;
    /// <summary>
    /// Creates a fresh options dialog model for each import or export.
    /// </summary>
    private readonly Func<IImportExportSettingsViewModel> _importExportModelFactory;
    private bool _showAdvancedSettings;
    /// <summary>
    /// The one visible pane, or null while the view is hidden.
    /// </summary>
    private IPreferencesPaneViewModel _selectedPaneModel;


    public PreferencesViewModel
    (
      IGeneralPreferencesViewModel generalModel,
      ICasePreferencesViewModel caseModel,
      IAudiovisualPreferencesViewModel audioVisualModel,
      IDesignationsPreferencesViewModel desigantionsModel,
      IPresentationPreferencesViewModel presentationModel,
      IRegistrationPreferencesViewModel registrationModel,
      IKeyboardPreferencesViewModel keyboardModel,
      IDiagnosticsPreferencesViewModel diagnosticsModel,
      IMediaBarPreferencesViewModel mediaBarModel,
      Func<IImportExportSettingsViewModel> importExportModelFactory,
      ITranscriptToolkit transcriptToolkit,
      IPreferencesViewModelContext viewModelContext
    )
    : base (viewModelContext)
    {
      GeneralModel = generalModel;
      AudiovisualModel = audioVisualModel;
      CaseModel = caseModel;
      DesignationsModel = desigantionsModel;
      PresentationModel = presentationModel;
      RegistrationModel = registrationModel;
      KeyboardModel = keyboardModel;
      DiagnosticsModel = diagnosticsModel;
      MediaBarModel = mediaBarModel;
      TranscriptToolkit = transcriptToolkit;
      _importExportModelFactory = importExportModelFactory;

      // The list order differs from the constructor parameter order, and only this order decides
      // the sequence of pane operations.
      _models =
      [
        GeneralModel,
        MediaBarModel,
        PresentationModel,
        DesignationsModel,
        AudiovisualModel,
        RegistrationModel,
        KeyboardModel,
        CaseModel,
        DiagnosticsModel
      ];

      // All models
      foreach (var m in _models)
        m.IsVisible = false;
    }


    /// <summary>
    /// Starts ResetAll without awaiting it, so the caller returns at once, and any fault is routed
    /// to HandleFaulted under the background-operation log aspect.
    /// </summary>
    public void Reset()
    {
      ResetAll()
        .HandleFaulted (LogAspect.Tasks_BackgroundOperation);
    }


    public async Task Import()
    {
      // When a case is open, TryHold gives a held context that must be released; caseContext can
      // be null without a case, so the finally block uses ?. to dispose it.
      var hasCase = ViewModelContext.Case.TryHold (out var caseContext);

      try
      {
        // With a case, the dialog starts in the case exports folder, which is created first;
        // without one, the initial path is null.
        var initialPath = hasCase ? caseContext.CasePaths.ExportsFolder : null;

        if (hasCase)
          ViewModelContext.FileManager.EnsureFolder (initialPath);

        var openResult = await NavigationService.ShowOpenFileDialog (new FileFilter ("Settings Package", "ocp")
          , initialPath, "Select Package to Import");

        // Cancelling the dialog returns early; the finally block still releases the case.
        if (!openResult.Result)
          return;

        var path = openResult.Paths[0];
        // Each part's failure is collected here instead of thrown, so one bad part does not stop
        // the others; all errors are logged together after the reload.
        var errors = new List<Exception>();
        string caseHighlightersPath = null;
        string caseSettingsPath = null;
        string preferencesPath = null;
        var reloadCaseSettings = false;
        var jsonSerializer = new JsonSerializer();
        var package = new PackageFile (path, OblaRoContext.FileManager);

        // Open the package to determine what is in it.
        using (var packageExtract = PackageFileExtract.Extract (package))
        {
          // Parts are matched by file name alone and the first match wins; a part that is not
          // found stays null, which later disables its option.
          if (packageExtract.TryGetSettingsPaths (out var paths))
          {
            caseHighlightersPath = paths.FirstOrDefault (p => Path.GetFileName (p) == "case-highlighters.json");
            caseSettingsPath = paths.FirstOrDefault (p => Path.GetFileName (p) == "case-paths.json");
            preferencesPath = paths.FirstOrDefault (p => Path.GetFileName (p) == "preferences.xml");
          }

          // Configure the import options
          var vm = _importExportModelFactory();
          vm.DisplayName = "Import Preferences";
          vm.Prompt = "Include in Import";
          vm.YesOkCaption = "Begin Import";
          // Each option is enabled and checked only when its part exists in the package.
          vm.CanIncludeCaseHighlighters = caseHighlightersPath != null;
          vm.IncludeCaseHighlighters = caseHighlightersPath != null;

          vm.CanIncludeCasePaths = caseSettingsPath != null;
          vm.IncludeCasePaths = caseSettingsPath != null;

          vm.CanIncludePreferences = preferencesPath != null;
          vm.IncludePreferences = preferencesPath != null;

          if (await vm.ShowDialog() != DialogResult.Yes)
            return;

          // Highlighters are applied only with an open case, even if the user checked the option.
          if (vm.IncludeCaseHighlighters && hasCase)
          {
            try
            {
              var json = File.ReadAllText (caseHighlightersPath);
              var data = jsonSerializer.Deserialize (json);

              if (data.TryCreateInstance (out var instance))
              {
                // A null or non-enumerable instance yields an empty list; otherwise only
                // Highlighter items are kept, sorted by Id.
                var highlighters = (instance as System.Collections.IEnumerable)?.OfType<Highlighter>().OrderBy (h => h.Id)
                  .ToReadOnly()
                  ?? ReadOnlyArray<Highlighter>.Empty;

                await TranscriptToolkit.SaveHighlighters (highlighters, new OkCancelCaptionConfig
                {
                  CancelCaption = "Cancel",
                  YesOkCaption = "Continue"
                }, caseContext);
              }
            }
            catch (Exception ex)
            {
              errors.Add (ex);
            }
          }

          // The remembered choice is stored only when the option was offered, so a package that
          // lacks a part leaves the saved preference unchanged.
          if (vm.CanIncludeCaseHighlighters)
            OblaRoContext.AppSettings.Import.IncludeCaseHighlightersInSettings = vm.IncludeCaseHighlighters;

          if (vm.IncludeCasePaths && hasCase)
          {
            try
            {
              // Set before the read, so even a failed case-settings import makes the later Reload
              // refresh case settings.
              reloadCaseSettings = true;

              var json = File.ReadAllText (caseSettingsPath);
              var data = jsonSerializer.Deserialize (json);

              // Anything that does not deserialize to CaseSettings throws into the catch below and
              // is recorded as an error.
              if (data.TryCreateInstanceAs (typeof (CaseSettings), out var instance) &&
                  instance is CaseSettings settings)
              {
                // Copies the imported values onto the open case's settings, then persists the
                // updated case properties through the case repository.
                settings.CopyTo (caseContext.CaseProperties.Settings, false);
                await caseContext.Repository.Write (r =>
                    r.Update (caseContext.CaseProperties)
                ).ConfigureAwait (true);
              }
              else throw new Exception ("Invalid case settings.");
            }
            catch (Exception ex)
            {
              errors.Add (ex);
            }
          }

          if (vm.CanIncludeCasePaths)
            OblaRoContext.AppSettings.Import.IncludeCasePathsInSettings = vm.IncludeCasePaths;

          if (vm.IncludePreferences)
          {
            try
            {
              // The recent-case list is captured before the local settings file is replaced and
              // reloaded, then put back, so an import never changes the user's recent cases.
              var preservedCasePaths = OblaRoContext.AppSettings.General.RecentCasePaths.ReadOnly;
              var localSettingsPath = OblaRoContext.FileManager.Paths.LocalSettings;

              // Swaps the packaged preferences file into the local settings location and keeps the
              // previous file under a .bkp name.
              ViewModelContext.FileManager.Replace (preferencesPath, localSettingsPath, localSettingsPath + ".bkp");
              await OblaRoContext.AppSettings.Load();

              // Restore recent cases.
              OblaRoContext.AppSettings.General.RecentCasePaths.SetItems (preservedCasePaths);
            }
            catch (Exception ex)
            {
              errors.Add (ex);
            }
          }

          if (vm.CanIncludePreferences)
            OblaRoContext.AppSettings.Import.IncludePreferencesInSettings = vm.IncludePreferences;
        }

        // Runs after the package extract is disposed, so the panes refresh from the stored
        // settings; case settings are reloaded only when a case-settings import was attempted.
        await Reload (reloadCaseSettings);

        // All collected errors are combined into a single exception for one log entry.
        if (errors.Count > 0)
          Log.Handle (errors.AsReadOnlyArray().ToException(), LogAspect.IO_Import);
      }
      finally
      {
        caseContext?.Dispose();
      }
    }


    public async Task Export()
    {
      var hasCase = ViewModelContext.Case.TryHold (out var caseContext);

      try
      {
        // Every pane is awaited, because |= evaluates its right side on each loop pass, so the
        // result is true if any pane has unsaved changes.
        var isDirty = false;

        foreach (var m in _models)
          isDirty |= await m.IsDirty();

        if (isDirty)
        {
          // Notate changes as unsaved and ask user what to do.
          var usaveResult = await NavigationService.ShowMessageDialog (MessageBox.QuestionWithCancel (
                  "Some settings have changed but have not been saved." + Str.Nl2 +
                  "These changes will be saved before exporting.",
              "Export Preferences",
              "Save and Continue", null, MessageBoxButtonOrder.CancelNoYes));

          // Any answer other than Yes, including Cancel, aborts the export.
          if (usaveResult != DialogResult.Yes)
            return;

          await SaveChanges();

          isDirty = false;

          foreach (var m in _models)
            isDirty |= await m.IsDirty();
        }

        // Prepare export options
        var vm = _importExportModelFactory();
        vm.DisplayName = "Export Preferences";
        vm.Prompt = "Include in Export";
        vm.YesOkCaption = "Begin Export";
        // Case parts can only be chosen with an open case, and their checked state comes from the
        // remembered choices.
        vm.CanIncludeCaseHighlighters = hasCase;
        vm.IncludeCaseHighlighters = hasCase && OblaRoContext.AppSettings.Import.IncludeCaseHighlightersInSettings;

        vm.CanIncludeCasePaths = hasCase;
        vm.IncludeCasePaths = hasCase && OblaRoContext.AppSettings.Import.IncludeCasePathsInSettings;

        vm.CanIncludePreferences = true;
        vm.IncludePreferences = OblaRoContext.AppSettings.Import.IncludePreferencesInSettings;

        if (await vm.ShowDialog() != DialogResult.Yes)
          return;

        // The default name is stamped with the local date and time to the minute.
        var packageFile = "OblaRo-Settings-" + DateTime.Now.ToString ("yyyy-MM-dd-HHmm") + ".ocp";
        // Without a case, the dialog is offered only the bare file name.
        var destinationPath = packageFile;

        if (hasCase)
        {
          destinationPath = Path.Combine (caseContext.CasePaths.ExportsFolder, packageFile);
          ViewModelContext.FileManager.EnsureFolder (Path.GetDirectoryName (destinationPath));
        }

        var saveResult = await NavigationService.ShowSaveFileDialog (new FileFilter ("Settings Package", "ocp")
          , destinationPath, "Export Settings to Package");

        if (!saveResult.Result)
          return;

        var dir = Path.GetDirectoryName (saveResult.Paths[0]);
        var name = Path.GetFileName (saveResult.Paths[0]);

        // Resolves the final output location for the chosen folder and name before anything is
        // written.
        var outputResult = await OblaRoContext.FileManager.ConfirmOutputFilePath (dir, name, false, true,
          PathConflictHandling.Unknown
        );

        var outputPath = outputResult.Path;

        // Provides a staging settings folder; the parts are written into SettingsPath and packed
        // by Save at the end, and the using declaration disposes it when the method exits.
        using var packageFileExtract = new PackageFileExtract (OblaRoContext.FileManager);

        // Write selected data
        var jsonSerializer = new JsonSerializer();

        if (hasCase && vm.IncludeCaseHighlighters)
        {
          var highlightersPath = Path.Combine (packageFileExtract.SettingsPath, "case-highlighters.json");

          // Reads all highlighters from the case repository and serializes them to JSON.
          var highlightersCollection = await caseContext.Repository.Read (r =>
                  r.Select<Highlighter>())
            .ConfigureAwait (true);

          var highlighters = jsonSerializer.Serialize (highlightersCollection);
          File.WriteAllText (highlightersPath, highlighters);
        }

        if (vm.CanIncludeCaseHighlighters)
          OblaRoContext.AppSettings.Import.IncludeCaseHighlightersInSettings = vm.IncludeCaseHighlighters;

        if (hasCase && vm.IncludeCasePaths)
        {
          var casePathsPath = Path.Combine (packageFileExtract.SettingsPath, "case-paths.json");
          var settings = jsonSerializer.Serialize (caseContext.CaseProperties.Settings);
          File.WriteAllText (casePathsPath, settings);
        }

        if (vm.CanIncludeCasePaths)
          OblaRoContext.AppSettings.Import.IncludeCasePathsInSettings = vm.IncludeCasePaths;

        if (vm.IncludePreferences)
        {
          // Settings are saved first so the copied file matches the current in-memory settings.
          await OblaRoContext.AppSettings.Save();

          var userSettingsPath = Path.Combine (packageFileExtract.SettingsPath, "preferences.xml");

          File.Copy (OblaRoContext.FileManager.Paths.LocalSettings, userSettingsPath);
        }

        if (vm.CanIncludePreferences)
          OblaRoContext.AppSettings.Import.IncludePreferencesInSettings = vm.IncludePreferences;

        // The package is written only after every selected part has been staged.
        packageFileExtract.Save (outputPath);
      }
      finally
      {
        caseContext?.Dispose();
      }
    }


    /// <summary>
    /// Runs the reset command, then reloads the panes without case settings; failures are logged,
    /// not rethrown.
    /// </summary>
    protected async Task ResetAll()
    {
      try
      {
        await Commands.ResetSettings.Execute();
        await Reload (false);
      }
      catch (Exception ex)
      {
        Log.Handle (ex, LogAspect.Settings);
      }
    }


    /// <summary>
    /// Pending edits in the view are committed first, so the base validation sees the latest
    /// values.
    /// </summary>
    protected override async Task<bool> ValidateYesResult()
    {
      await CommitPendingViewChanges();

      return await base.ValidateYesResult();
    }


    /// <summary>
    /// Clears the drawing selection, then saves. A save failure is logged and the standalone exit
    /// still runs, so the app can close even if saving fails.
    /// </summary>
    protected override async Task OnYesResult()
    {
      // Save settings
      try
      {
        NavigationService.Presentation.ClearDrawingSelection();
        await SaveChanges();
      }
      catch (Exception ex)
      {
        Log.Handle (ex, LogAspect.Settings);
      }

      // Platform-specific behavior
      await ExitIfStandaloneApp (true);
    }


    /// <summary>
    /// Base handling runs first, then a standalone app exits without saving.
    /// </summary>
    protected override async Task OnNoResult()
    {
      await base.OnNoResult();
      await ExitIfStandaloneApp (false);
    }


    /// <summary>
    /// Each time the view appears, advanced settings are turned off and the first pane is shown.
    /// </summary>
    protected override void OnViewAppeared()
    {
      base.OnViewAppeared();

      ShowAdvancedSettings = false;
      ShowFirstPane();
    }


    protected override void OnViewDisappearing()
    {
      base.OnViewDisappearing();

      HidePanes();
    }


    /// <summary>
    /// Each pane saves its own changes, then the settings file location is reconciled. A path that
    /// names the local settings file is cleared to null. A new path that is a folder gets the
    /// resource file name appended. If a file already exists at the new path, the user can load
    /// settings from it. Settings are then saved, base yes handling runs, and one success message
    /// is posted.
    /// </summary>
    private async Task SaveChanges()
    {
      var oldSettingsPath = OblaRoContext.AppSettings.General.SettingsFilePath;

      foreach (var m in _models)
        await m.SaveChanges();

      var newSettingsPath = OblaRoContext.AppSettings.General.SettingsFilePath;
      var localSettingsPath = OblaRoContext.Paths.LocalSettings;

      // Handle file or directory path
      if (ViewModelContext.FileManager.Paths.Comparer.IsSameFile (newSettingsPath, localSettingsPath))
      {
        newSettingsPath = null;
        OblaRoContext.AppSettings.General.SettingsFilePath = null;
      }

      // Only a changed, non-null path is handled, and the check is plain string equality.
      if (oldSettingsPath != newSettingsPath && newSettingsPath != null)
      {
        if (ViewModelContext.FileManager.IsFolder (newSettingsPath))
        {
          var name = Resources.Path_SettingsFilename;
          newSettingsPath = Path.Combine (newSettingsPath, name);
          OblaRoContext.AppSettings.General.SettingsFilePath = newSettingsPath;
        }

        if (ViewModelContext.FileManager.IsFile (newSettingsPath))
        {
          var dialog = NavigationService.CreateMessageDialog (null);
          dialog.Message =
              "A settings file already exists at this location. Do you want to use those settings, or replace it with your local settings?";

          dialog.Icon = MessageBoxIcon.Warning;
          dialog.IsYesOptionVisible = true;
          dialog.IsNoOptionVisible = true;
          dialog.IsCancelOptionVisible = false;
          dialog.YesOkCaption = "Use Settings from File";
          dialog.NoCaption = "Keep My Settings";

          var result = await dialog.ShowDialog();

          if (result == DialogResult.Yes)
          {
            await OblaRoContext.AppSettings.Load (newSettingsPath);
          }
        }
      }

      await OblaRoContext.AppSettings.Save();
      await base.OnYesResult();
      ViewModelContext.AppMessenger.Notify ("Preferences saved.");
    }


    /// <summary>
    /// Acts only when the context's runtime type name matches the standalone app. Without saving,
    /// it ends the process at once with code 0. With saving, it saves, waits 200 ms, then shuts
    /// down, and logs any failure.
    /// </summary>
    private async Task ExitIfStandaloneApp (bool saveChanges)
    {
      if (OblaRoContext.GetType().Name != "PreferencesAppContext") return;
      if (!saveChanges) Environment.Exit (0);

      try
      {
        await OblaRoContext.AppSettings.Save();
        await Task.Delay (200);
        await OblaRoContext.Shutdown (true);
      }
      catch (Exception ex)
      {
        Log.Handle (ex, LogAspect.Settings, true);
      }
    }


    /// <summary>
    /// Hotkeys are reloaded first, then each pane in list order.
    /// </summary>
    public async Task Reload (bool reloadCaseSettings)
    {
      ViewModelContext.ReloadHotkeys();

      foreach (var m in _models)
        await m.Reload (reloadCaseSettings);
    }


    /// <summary>
    /// The selection is cleared first, so the setter hides the old pane; each pane is then reset to
    /// hidden, basic and disabled.
    /// </summary>
    private void HidePanes()
    {
      SelectedPaneModel = null;

      foreach (var m in _models)
      {
        m.ShowAdvancedSettings = false;
        m.IsVisible = false;
        m.IsEnabled = false;
      }
    }


    /// <summary>
    /// The Reload is not awaited, so the first pane is selected before it finishes; the finally
    /// block re-enables every pane even if an earlier step throws.
    /// </summary>
    private void ShowFirstPane()
    {
      try
      {
        HidePanes();
        Reload (true)
          .HandleFaulted (LogAspect.Tasks_BackgroundOperation);
        SelectedPaneModel = GeneralModel;
      }
      finally
      {
        foreach (var m in _models)
          m.IsEnabled = true;
      }
    }


    private ITranscriptToolkit TranscriptToolkit { get; }

    /// <summary>
    /// Casts the base context, which the constructor always receives as
    /// IPreferencesViewModelContext.
    /// </summary>
    public new IPreferencesViewModelContext
      ViewModelContext => (IPreferencesViewModelContext) base.ViewModelContext;
    public IGeneralPreferencesViewModel GeneralModel { get; }
    public ICasePreferencesViewModel CaseModel { get; }
    public IAudiovisualPreferencesViewModel AudiovisualModel { get; }
    public IDesignationsPreferencesViewModel DesignationsModel { get; }
    public IPresentationPreferencesViewModel PresentationModel { get; }
    public IRegistrationPreferencesViewModel RegistrationModel { get; }
    public IKeyboardPreferencesViewModel KeyboardModel { get; }
    public IDiagnosticsPreferencesViewModel DiagnosticsModel { get; }
    public IMediaBarPreferencesViewModel MediaBarModel { get; }

    /// <summary>
    /// The value is pushed to every pane only when it changes; setting the same value does nothing.
    /// </summary>
    public bool ShowAdvancedSettings
    {
      get => _showAdvancedSettings;

      set
      {
        if (!Notifier.SetProperty (ref _showAdvancedSettings, value)) return;

        foreach (var m in _models)
          m.ShowAdvancedSettings = value;

        OnPropertyChanged (nameof (ShowAdvancedSettings));
      }
    }

    /// <summary>
    /// Setting the same value returns early; otherwise the old pane is hidden and the new one
    /// shown, and null hides the old pane without showing another.
    /// </summary>
    public IPreferencesPaneViewModel SelectedPaneModel
    {
      get => _selectedPaneModel;

      set
      {
        var oldValue = _selectedPaneModel;
        if (!Notifier.SetProperty (ref _selectedPaneModel, value)) return;

        if (oldValue != null)
          oldValue.IsVisible = false;

        if (value != null)
          value.IsVisible = true;

        OnPropertyChanged (nameof (SelectedPaneModel));
      }
    }

    /// <summary>
    /// Exposes the same fixed-order pane list.
    /// </summary>
    public IReadOnlyCollection<IPreferencesPaneViewModel> Models => _models;
  }
}
