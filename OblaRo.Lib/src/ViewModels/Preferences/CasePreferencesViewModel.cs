using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Preferences
{
    /// <summary>
    /// View-model for the open case's preferences.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ICasePreferencesViewModel))]
    public sealed class CasePreferencesViewModel : PreferencesPaneViewModelBase, ICasePreferencesViewModel
    {
        private readonly Func<ICaseContext, IExportContext> _exportContextFactory;
        private string _documentsFolderPath;
        private string _audiovisualsFolderPath;
        private string _synchedVideosFolderPath;
        private string _casePath;
        private CaseFolderPathStatus _documentsFolderPathStatus;
        private CaseFolderPathStatus _audioVisualsFolderPathStatus;
        private CaseFolderPathStatus _synchedVideosFolderPathStatus;
        private bool _includeDatabaseModificationsInCaseLog;
        private bool _includeCommandExecutionInCaseLog;

        /// <summary>
        /// Constructor.
        /// </summary>
        public CasePreferencesViewModel(Func<ICaseContext, IExportContext> exportContextFactory, IPreferencesViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            _exportContextFactory = exportContextFactory;

            // Name shown for this pane.
            DisplayName = "Case";
        }

        /// <summary>
        /// Exports the case's logged activities to an external CSV.
        /// </summary>
        public async Task ExportCaseLogToFile()
        {
            // The case context is held only for the duration of the export and released by the
            // using block, including on early return.
            if (!ViewModelContext.Case.TryHold(out var caseContext))
            {
                return;
            }

            using (caseContext)
            {
                try
                {
                    // The export context is built from the held case context.
                    var exportContext = _exportContextFactory(caseContext);

                    var caseActvities = await caseContext.Repository.Read(r => r.Select<CaseActivity>(null), CancellationToken.None);
                    // Activities are exported in chronological order of ActivityOn.
                    caseActvities = caseActvities.OrderBy(r => r.ActivityOn).ToReadOnly();

                    // An empty log shows a message and skips the folder creation, browse and file
                    // write.
                    if (caseActvities.Count == 0)
                    {
                        await this.NavigationService.ShowMessageDialog("No logged case activity was found to export.", "Export Case Activity Log");
                        return;
                    }

                    // The exports folder is created first so the browse dialog can open inside it.
                    ViewModelContext.FileManager.EnsureFolder(exportContext.CasePaths.ExportsFolder);

                    string outputPath = await CaseActivityCsvExport.BrowseForOutputPath(exportContext.CasePaths.ExportsFolder, this.NavigationService);

                    var exports = await exportContext.CreateExports(ExportFormat.ActivityAsCsv, caseActvities, outputPath);
                    bool hasSingleExport = exports.Count == 1;
                    // A single format over one set of activities is expected to yield exactly one
                    // export, and anything else fails the guard.
                    Guard.IsTrue(hasSingleExport);

                    await exports[0].Export();
                    
                    // open file in system UI
                    await Commands.OpenInFilesystem.Execute(outputPath);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        /// <summary>
        /// Opens a dialog for the user to choose a new folder for a case folder location setting.
        /// </summary>
        /// <param name="folder"></param>
        public async Task BrowseForFolder(CaseFolder folder)
        {

            if (!ViewModelContext.Case.TryHold(out var caseContext))
            {
                return;
            }

            using (caseContext)
            {
                string path = GetAbsoluteFolderPath(folder, out bool exists, out string defaultPath, caseContext);
                if (!exists)
                {
                    // A missing or invalid current folder opens the dialog at the default folder
                    // instead.
                    path = defaultPath;
                }

                string promptTitle = $"Choose {folder} Folder";
                FileDialogResult result = await this.NavigationService.ShowOpenFolderDialog(path, promptTitle);
                // Cancelling the dialog leaves the setting unchanged.
                if (!result.Result)
                {
                    return;
                }

                // by default, we'll use an absolute path, but if the user chose a subfolder, then we'll store a relative
                //  path instead, so uses who move their cases folder around won't be bitten
                path = result.Paths[0];
                // A folder chosen inside the case folder is stored relative to it, so the setting
                // survives moving the case. Folders elsewhere stay absolute.
                if (ViewModelContext.FileManager.TryGetRelativePath(caseContext.CasePaths.CaseFolder, path, out string relativePath))
                {
                    path = relativePath;
                }

                // Setting the property also recomputes that folder's status. A folder value
                // outside these three cases is ignored.
                switch (folder)
                {
                    case CaseFolder.Audiovisuals:
                        AudiovisualsFolderPath = path;
                        break;
                    case CaseFolder.Documents:
                        DocumentsFolderPath = path;
                        break;
                    case CaseFolder.SynchedVideos:
                        SynchedVideosFolderPath = path;
                        break;
                }
            }
        }

        /// <summary>
        /// Clears the folder setting for the specified folder, restoring the default value.
        /// </summary>
        public void ResetFolderPath(CaseFolder folder)
        {
            // Does nothing when no case is open.
            if (!ViewModelContext.Case.IsCaseOpen)
            {
                return;
            }

            switch (folder)
            {
                case CaseFolder.Audiovisuals:
                    // Null makes the status unset, so SaveChangesInternal drops the entry and the
                    // default applies.
                    AudiovisualsFolderPath = null;
                    break;
                case CaseFolder.Documents:
                    DocumentsFolderPath = null;
                    break;
                case CaseFolder.SynchedVideos:
                    SynchedVideosFolderPath = null;
                    break;
            }
        }

        /// <summary>
        /// Updates the view-model to reflect any newly-changed preference values from the user's settings.
        /// </summary>
        /// <param name="reloadCaseSettings"></param>
        public override Task Reload(bool reloadCaseSettings)
        {
            return TaskHelper.InvokeAndReturnAsTask(() =>
            {
                // note that we do not listen for settings changes at all times: the view-model is context-sensitive, and so
                //  can be made to follow the user's various settings as-needed

                if (!reloadCaseSettings)
                {
                    return;
                }
                if (!ViewModelContext.Case.TryHold(out var caseContext))
                {
                    // The pane is disabled while no case can be held, and the existing field
                    // values stay as they were.
                    IsEnabled = false;
                    return;
                }

                using (caseContext)
                {
                    CasePath = caseContext.CasePaths.CaseFolder;
                    IsEnabled = true;

                    var caseSettings = caseContext.CaseProperties.Settings;

                    // A missing entry becomes an empty string rather than null. Its status is then
                    // unset, which means the default is used.
                    DocumentsFolderPath = caseSettings.FolderPaths.FirstOrDefault(p => p.Folder == CaseFolder.Documents)?.Path ?? string.Empty;
                    AudiovisualsFolderPath = caseSettings.FolderPaths.FirstOrDefault(p => p.Folder == CaseFolder.Audiovisuals)?.Path ?? string.Empty;
                    SynchedVideosFolderPath = caseSettings.FolderPaths.FirstOrDefault(p => p.Folder == CaseFolder.SynchedVideos)?.Path ?? string.Empty;

                    var commandExecutionAspects = LogAspects.CaseActivity_CommandExecution;
                    var databaseChangeAspects = LogAspects.CaseActivity_DatabaseChanges;

                    var aspects = caseSettings.ActivityLogAspects;
                    // A group counts as on only if every one of its aspects is present. A partial
                    // set reads as off, and saving then removes the leftovers.
                    IncludeCommandExecutionInCaseLog = commandExecutionAspects.All(a => aspects.Contains(a));
                    IncludeDatabaseModificationsInCaseLog = databaseChangeAspects.All(a => aspects.Contains(a));
                }
            });
        }

        /// <summary>
        /// Validates user input.
        /// </summary>
        public override bool Validate()
        {
            // validate user inputs
            bool isValid = true;
            // All three folder statuses must report existing. Unset and default paths count as
            // existing, so they always pass.
            isValid &= DocumentsFolderPathStatus.Exists;
            isValid &= AudiovisualsFolderPathStatus.Exists;
            isValid &= SynchedVideosFolderPathStatus.Exists;

            return isValid;
        }

        /// <summary>
        /// Saves any changes made by the user to the settings object.
        /// </summary>
        public override async Task SaveChanges()
        {
            if (!ViewModelContext.Case.TryHold(out var caseContext))
            {
                return;
            }

            using (caseContext)
            {
                var caseProperties = caseContext.CaseProperties;
                
                if (caseProperties.Settings is null)
                {
                    caseProperties.Settings = new CaseSettings();
                }

                // Snapshot taken before SaveChangesInternal mutates the same settings object.
                // Without it the old and new lists would always compare equal.
                var oldActivities = caseContext.CaseProperties.Settings.ActivityLogAspects.ToReadOnly();

                SaveChangesInternal(caseContext.CaseProperties.Settings);
                // The settings are written before the aspect change is logged, so a failed write
                // skips the log entry.
                await caseContext.Repository.Write(w => w.Save(caseContext.CaseProperties), CancellationToken.None);

                var newActivities = caseContext.CaseProperties.Settings.ActivityLogAspects.ToReadOnly();
                // SequenceEqual is order-sensitive, so reordered but identical aspects also count
                // as a change and get logged.
                if (!oldActivities.SequenceEqual(newActivities))
                {
                    await caseContext.ActivityLogger.LogCaseActivityLogAspectsChange(oldActivities, newActivities);
                }
            }
        }

        /// <summary>
        /// Saves any changes made by the user directly to the specified settings object.
        /// </summary>
        /// <remarks>
        /// This is also applied to a cloned settings object to determine whether there are unsaved changes.
        /// </remarks>
        public void SaveChangesInternal(CaseSettings settings)
        {
            if (!ViewModelContext.Case.TryHold(out var caseContext))
            {
                return;
            }

            using (caseContext)
            {
                var fileManager = ViewModelContext.FileManager;

                // Entries for the three folders this pane manages are dropped first, and entries
                // for any other folder are kept. A path that is unset or back at its default then
                // leaves no entry behind, which is how a reset reaches storage.
                var folderPaths = settings.FolderPaths
                    .Where(p => !p.Folder.EqualsAny(CaseFolder.Documents, CaseFolder.Audiovisuals, CaseFolder.SynchedVideos))
                    .ToList();

                // Only a path that is set and not the default is stored. An empty, null or default
                // path falls back to the built-in default.
                if (DocumentsFolderPathStatus.IsSet && !DocumentsFolderPathStatus.IsDefault)
                {
                    string path = DocumentsFolderPath;
                    folderPaths.SetFolderPath(CaseFolder.Documents, path, caseContext, fileManager);
                }

                if (AudiovisualsFolderPathStatus.IsSet && !AudiovisualsFolderPathStatus.IsDefault)
                {
                    string path = AudiovisualsFolderPath;
                    folderPaths.SetFolderPath(CaseFolder.Audiovisuals, path, caseContext, fileManager);
                }

                if (SynchedVideosFolderPathStatus.IsSet && !SynchedVideosFolderPathStatus.IsDefault)
                {
                    string path = SynchedVideosFolderPath;
                    folderPaths.SetFolderPath(CaseFolder.SynchedVideos, path, caseContext, fileManager);
                }

                var activityAspects = new List<LogAspect>();
                if (IncludeCommandExecutionInCaseLog)
                {
                    activityAspects.AddRange(LogAspects.CaseActivity_CommandExecution);
                }
                if (IncludeDatabaseModificationsInCaseLog)
                {
                    activityAspects.AddRange(LogAspects.CaseActivity_DatabaseChanges);
                }
                // The two aspect groups may share entries, so duplicates are removed before the
                // list replaces the settings' aspects.
                activityAspects.Dedupe();
                
                // The aspect list is cleared and refilled rather than merged. Aspects outside the
                // two groups are therefore removed on every save.
                settings.ActivityLogAspects.Clear();
                settings.ActivityLogAspects.AddRange(activityAspects);

                settings.FolderPaths.SetItems(ReadOnlyArray.AsReadOnlyArray(folderPaths));
            }
        }

        /// <summary>
        /// Indicates if changes have been made to the user's settings since the last reload.
        /// </summary>
        public override Task<bool> IsDirty()
        {
            return TaskHelper.InvokeAndReturnAsTask(() =>
            {
                if (!ViewModelContext.Case.TryHold(out var caseContext))
                {
                    return false;
                }

                using (caseContext)
                {
                    // clone the settings before internally saving the changes to check if the changes are equal; if they are, it's not
                    //  dirty and we can just not save :)
                    var caseSettings = caseContext.CaseProperties.Settings;
                    // The clone receives the pending edits, so the live settings stay untouched
                    // while dirtiness is tested. This relies on SaveChangesInternal writing only
                    // to the object it is given.
                    var tempSettings = caseSettings.Clone(true);

                    SaveChangesInternal(tempSettings);
                    return !caseSettings.IsEquivalent(tempSettings);
                }
            });
        }

        private CaseFolderPathStatus OnFolderPathChanged(CaseFolder folder, string path)
        {
            if (!ViewModelContext.Case.TryHold(out var caseContext))
            {
                // With no case held there is nothing to check against, so the status reports the
                // path as unset, default and existing. That lets Validate pass instead of blocking
                // the pane.
                return new CaseFolderPathStatus(isSet: false, isDefault: true, isWithinCaseFolder: true, exists: true);
            }

            using (caseContext)
            {
                // determine if the path set is the default path (either relative or absolute)
                // if the setting has not been defined for the path, we assume the default 
                bool isDefault = IsDefaultCaseFolderPath(path, folder, caseContext.CasePaths);
                bool isSet = !string.IsNullOrWhiteSpace(path);

                // determine if the path is relative; an absolute path is valid only if it can be made relative to the case folder
                bool isRelativePath = !PathHelper.IsAbsolutePath(path);
                // An absolute path counts as well-formed only when FileManager says it lies under
                // the case folder. A relative path always counts.
                bool isValidFormat = isRelativePath || ViewModelContext.FileManager.IsRelativePath(caseContext.CasePaths.CaseFolder, path);

                // determine if the path exists, start with true to always pass if there is no path
                bool exists = true;
                
                // first, is there a path?
                // next, is isn't the default path and we need to validate the folder?
                // do not check default paths, those are handled when the case is prepared
                if (isSet && !isDefault && path != null)
                {
                    if (isRelativePath)
                    {
                        exists = ViewModelContext.FileManager.IsFolder(Path.Combine(caseContext.CasePaths.CaseFolder, path));
                    }
                    else
                    {
                        exists = ViewModelContext.FileManager.IsFolder(path);
                    }
                }

                return new CaseFolderPathStatus(isSet, isDefault, isValidFormat, exists);
            }
        }

        private bool IsDefaultCaseFolderPath(string path, CaseFolder folder, ICasePaths paths)
        {
            // An empty path is never treated as default. Unset and default stay distinct states in
            // the status.
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // An absolute path under the case folder is reduced to a relative one before
            // comparing.
            if (ViewModelContext.FileManager.TryGetRelativePath(paths.CaseFolder, path, out var relativePath))
            {
                path = relativePath;
            }

            string defaultFolder = folder.GetDefaultRelativeFolderPath();

            // Separators at either end are trimmed and case is ignored, so for example
            // "\Documents/" and "documents" compare equal.
            defaultFolder = defaultFolder.Trim('\\', '/').ToLower();
            path = path.Trim('\\', '/').ToLower();

            return defaultFolder == path;
        }

        private string GetAbsoluteFolderPath(CaseFolder folder, out bool exists, out string defaultPath, ICaseContext caseContext)
        {
            string path;
            switch (folder)
            {
                case CaseFolder.Audiovisuals:
                    // An unset path falls back to the default. The exists value comes from the
                    // status, which is true for unset and default paths.
                    path = AudiovisualsFolderPathStatus.IsSet ? AudiovisualsFolderPath : DefaultAudiovisualsFolderPath;
                    defaultPath = DefaultAudiovisualsFolderPath;
                    exists = AudiovisualsFolderPathStatus.Exists;
                    break;
                case CaseFolder.Documents:
                    path = DocumentsFolderPathStatus.IsSet ? DocumentsFolderPath : DefaultDocumentsFolderPath;
                    defaultPath = DefaultDocumentsFolderPath;
                    exists = DocumentsFolderPathStatus.Exists;
                    break;
                case CaseFolder.SynchedVideos:
                    path = SynchedVideosFolderPathStatus.IsSet ? SynchedVideosFolderPath : DefaultSynchedVideosFolderPath;
                    defaultPath = DefaultSynchedVideosFolderPath;
                    exists = SynchedVideosFolderPathStatus.Exists;
                    break;
                // An unknown folder yields a null path, an empty default and exists = false.
                default:
                    path = null;
                    defaultPath = string.Empty;
                    exists = false;
                    break;
            }

            // A relative path is resolved against the case folder so the dialog gets an absolute
            // starting point.
            if (!string.IsNullOrWhiteSpace(path) && !PathHelper.IsAbsolutePath(path))
            {
                path = Path.Combine(caseContext.CasePaths.CaseFolder, path);
            }

            if (!string.IsNullOrWhiteSpace(defaultPath) && !PathHelper.IsAbsolutePath(defaultPath))
            {
                string caseFolder = caseContext.CasePaths.CaseFolder;
                defaultPath = Path.Combine(caseFolder, defaultPath);
            }

            return path;
        }

        /// <summary>
        /// Gets the absolute path to the case folder.
        /// </summary>
        public string CasePath
        {
            get => _casePath;
            // The case folder is refreshed on each case reload. Relative folder paths resolve
            // against it.
            private set => Notifier.SetProperty(ref _casePath, value);
        }

        /// <summary>
        /// Gets or sets the audio-visuals folder path.
        /// </summary>
        public string AudiovisualsFolderPath
        {
            get => _audiovisualsFolderPath;
            set
            {
                // If SetProperty reports no change, the status is not recomputed.
                if (!Notifier.SetProperty(ref _audiovisualsFolderPath, value, out _, useEqualsComparison: true))
                {
                    return;
                }

                // The status is recomputed before the path change is raised again, so bindings
                // that react to the path read a status that matches it.
                AudiovisualsFolderPathStatus = OnFolderPathChanged(CaseFolder.Audiovisuals, value);
                OnPropertyChanged(nameof(AudiovisualsFolderPath));
            }
        }

        /// <summary>
        /// Gets or sets the documents folder path.
        /// </summary>
        public string DocumentsFolderPath
        {
            get => _documentsFolderPath;
            set
            {
                if (!Notifier.SetProperty(ref _documentsFolderPath, value, out _, useEqualsComparison: true))
                {
                    return;
                }

                DocumentsFolderPathStatus = OnFolderPathChanged(CaseFolder.Documents, value);
                OnPropertyChanged(nameof(DocumentsFolderPath));
            }
        }

        /// <summary>
        /// Gets or sets the synched videos path.
        /// </summary>
        public string SynchedVideosFolderPath
        {
            get => _synchedVideosFolderPath;
            set
            {
                if (!Notifier.SetProperty(ref _synchedVideosFolderPath, value, out _, useEqualsComparison: true))
                {
                    return;
                }

                SynchedVideosFolderPathStatus = OnFolderPathChanged(CaseFolder.SynchedVideos, value);
                OnPropertyChanged(nameof(SynchedVideosFolderPath));
            }
        }

        /// <summary>
        /// Gets the status of the documents folder path.
        /// </summary>
        public CaseFolderPathStatus DocumentsFolderPathStatus
        {
            get => _documentsFolderPathStatus;
            private set => Notifier.SetProperty(ref _documentsFolderPathStatus, value);
        }

        /// <summary>
        /// Gets the status of the audio-visuals folder path.
        /// </summary>
        public CaseFolderPathStatus AudiovisualsFolderPathStatus
        {
            get => _audioVisualsFolderPathStatus;
            private set => Notifier.SetProperty(ref _audioVisualsFolderPathStatus, value);
        }

        /// <summary>
        /// Gets the status of the synched videos folder path.
        /// </summary>
        public CaseFolderPathStatus SynchedVideosFolderPathStatus
        {
            get => _synchedVideosFolderPathStatus;
            private set => Notifier.SetProperty(ref _synchedVideosFolderPathStatus, value);
        }


        /// <summary>
        /// Gets or sets a flag indicating if database modification events are to be included within the case log.
        /// </summary>
        public bool IncludeDatabaseModificationsInCaseLog
        {
            get => _includeDatabaseModificationsInCaseLog;
            set => Notifier.SetProperty(ref _includeDatabaseModificationsInCaseLog, value);
        }

        /// <summary>
        /// Gets or sets a flag indicating if command execution events are to be included within the case log.
        /// </summary>
        public bool IncludeCommandExecutionInCaseLog
        {
            get => _includeCommandExecutionInCaseLog;
            set => Notifier.SetProperty(ref _includeCommandExecutionInCaseLog, value);
        }

        /// <summary>
        /// Gets the path to the default documents folder.
        /// </summary>
        public string DefaultDocumentsFolderPath => Constants.DefaultDocumentsFolder;
 
        /// <summary>
        /// Gets the path to the default audiovisuals folder.
        /// </summary>
        public string DefaultAudiovisualsFolderPath => Constants.DefaultAudiovisualsFolder;

        /// <summary>
        /// Gets the path to the default synched videos folder.
        /// </summary>
        public string DefaultSynchedVideosFolderPath => Constants.DefaultSynchedVideosFolder;
    }
}
