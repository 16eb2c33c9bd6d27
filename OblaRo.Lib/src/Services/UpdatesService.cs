/*
 * Checks a release feed for application updates and starts installing one. CheckForUpdates
 * downloads a JSON list into a temp file and keeps releases that fit the running platform, SKU and
 * version range. It sorts them newest first and flags each as upgrade, downgrade, installed or
 * suppressed. BeginUpdate downloads the chosen setup file if needed, asks for confirmation, writes
 * a config file and launches a copy of the updater with elevation; virtual hooks let subclasses
 * change these steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Services
{
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IUpdatesService))]
    public class UpdatesService : ServiceBase, IUpdatesService
    {
        /// <summary>
        /// BeginUpdate calls the confirmation factory once for each fresh download.
        /// </summary>
        public UpdatesService(Func<IAppUpdateConfirmViewModel> confirmModel, Lazy<IOblaRoContext> oblaRoContext) : base(
            oblaRoContext)
        {
            _confirmModel = confirmModel;
        }

        /// <summary>
        /// Returns an empty array when the online-updates feature is off, there is no network, the
        /// feed deserializes to null, or no release is compatible. A null track falls back to the
        /// default and is put into the feed URI format.
        /// </summary>
        public async Task<IReadOnlyArray<AppUpdate>> CheckForUpdates(string releaseTrack = null)
        {
            if (!Globals.HasFeature(Feature.Updates_Online))
                return ReadOnlyArray<AppUpdate>.Empty;

            if (!Net.NetworkHelper.IsNetworkConnected())
                return ReadOnlyArray<AppUpdate>.Empty;

            if (releaseTrack == null)
                releaseTrack = Constants.ReleaseTrackDefault;

            string baseUri = string.Format(Properties.Resources.App_UpdatesUri, releaseTrack);
            // The tick count gives every request a distinct URL, so a cached copy of an older feed
            // is not returned.
            string dc = $"?dc={DateTime.Now.Ticks}";
            string fullUri = baseUri + dc;
            var destinationPath = System.IO.Path.GetTempFileName();
            await OblaRoContext.FileManager.DownloadFile(fullUri, destinationPath, 10, null);

            var serializer = new IO.Formats.JsonSerializer();
            var json = System.IO.File.ReadAllText(destinationPath);
            var updates = serializer.DeserializeObject<AppUpdates>(json);
            if (updates == null)
                return ReadOnlyArray<AppUpdate>.Empty;

            var releases = FilterUpdates(updates);

            if (releases.Count == 0)
                return releases;

            // FilterUpdates sorts by version descending, so index 0 is the newest compatible
            // release.
            releases[0].IsLatest = true;

            var dontNotify = OblaRoContext.AppSettings.Updater.SuppressedUpdateVersions.ReadOnly;
            var current = OblaRoContext.Version;
            foreach (var update in releases)
            {
                // Each release is compared with the running version: against 2.0.5, release 2.1.0
                // is an upgrade, and against 2.1.0 it is installed. Suppression is set
                // independently, so an upgrade can also be suppressed.
                var release = new Version(update.Version);
                if (release > current)
                    update.IsUpgrade = true;
                else if (release < current)
                    update.IsDowngrade = true;
                else if (release == current)
                    update.IsInstalled = true;

                if (dontNotify.Contains(update.Version))
                    update.IsSuppressed = true;
            }

            return releases;
        }

        public virtual async Task BeginUpdate(AppUpdate update, bool keepExistingDownloads, IExecutionStatus status)
        {
            if (!Globals.HasFeature(Feature.Updates_Online))
                return;

            if (!Net.NetworkHelper.IsNetworkConnected())
                return;

            string updatesFolder = OblaRoContext.Paths.UpdatesFolder;
            // Unless existing downloads are kept, the whole updates folder is removed, forcing a
            // new download.
            if (!keepExistingDownloads && OblaRoContext.FileManager.IsFolder(updatesFolder))
                System.IO.Directory.Delete(updatesFolder, true);
            OblaRoContext.FileManager.EnsureFolder(updatesFolder);

            // Picking a version to install takes it off the suppressed list, so later checks no
            // longer flag it.
            if (OblaRoContext.AppSettings.Updater.SuppressedUpdateVersions.ReadOnly.Contains(update.Version))
                OblaRoContext.AppSettings.Updater.SuppressedUpdateVersions.Remove(update.Version);
            string appUpdatePath = System.IO.Path.Combine(OblaRoContext.Paths.UpdatesFolder, update.Filename);
            // Filename comes from the feed. A rooted name or one with .. segments that resolves
            // outside the updates folder throws before anything is written.
            if (!IsInsideFolder(appUpdatePath, OblaRoContext.Paths.UpdatesFolder))
                throw new InvalidOperationException("Invalid update file name: " + update.Filename);

            // A file already present skips both the download and the confirmation dialog.
            if (!System.IO.File.Exists(appUpdatePath))
            {
                string baseUri = GetDownloadUri(update.Filename);
                string dc = $"?dc={DateTime.Now.Ticks}";
                string fullUri = baseUri + dc;

                status.Message = "Downloading update...";
                await OblaRoContext.FileManager.DownloadFile(fullUri, appUpdatePath, 1800, status);
                // The hook may return a different path, and the update takes it so the config
                // names the actual file.
                appUpdatePath = OnDownloadComplete(appUpdatePath);
                update.Filename = appUpdatePath;
                status.Message = "";

                var confirmModel = _confirmModel();
                confirmModel.AppUpdate = update;
                var responseCode = await confirmModel.ShowDialog();
                // Any answer other than Yes throws OperationCanceledException and leaves the
                // downloaded file in the folder.
                if (responseCode != DialogResult.Yes)
                    throw new OperationCanceledException();
            }

            // The config is written first because its path is the updater's only argument.
            string jsonPath = System.IO.Path.Combine(updatesFolder, "oblaro-update.json");
            WriteConfig(jsonPath, update);
            RunUpdater(jsonPath);
        }

        /// <summary>
        /// Serializes the current version, install folder, optional pre- and post-install commands
        /// and the update, replacing any file already at the path.
        /// </summary>
        protected virtual void WriteConfig(string path, AppUpdate update)
        {
            var config = new AppUpdateConfig
            {
                OriginalVersion = OblaRoContext.Version.ToString(), InstallPath = OblaRoContext.Paths.InstallFolder,
                PreInstallCommand = GetPreInstallCommand(update), PostInstallCommand = GetPostInstallCommand(update),
                Update = update
            };

            var serializer = new IO.Formats.JsonSerializer();
            string json = serializer.Serialize(config);

            if (System.IO.File.Exists(path))
                System.IO.File.Delete(path);
            System.IO.File.WriteAllText(path, json);
        }

        protected virtual string GetPreInstallCommand(AppUpdate update)
        {
            return null;
        }

        protected virtual string GetPostInstallCommand(AppUpdate update)
        {
            return null;
        }

        /// <summary>
        /// Returns the path unchanged; an override can return another path for the downloaded file.
        /// </summary>
        protected virtual string OnDownloadComplete(string appUpdatePath)
        {
            return appUpdatePath;
        }

        /// <summary>
        /// Copies the updater from the install folder into the updates folder and starts that copy
        /// with the quoted config path. The runas verb with shell execute asks for elevation.
        /// </summary>
        protected virtual void RunUpdater(string jsonPath)
        {
            string updatesFolder = OblaRoContext.Paths.UpdatesFolder;
            string fileName = OblaRoContext.FileManager.PreparePath("OblaRo Updater", IO.PathPrepareFlags.IsExecutable);
            string src = System.IO.Path.Combine(OblaRoContext.Paths.InstallFolder, fileName);
            string dest = System.IO.Path.Combine(updatesFolder, fileName);
            if (System.IO.File.Exists(dest))
                System.IO.File.Delete(dest);
            System.IO.File.Copy(src, dest);

            string args = "\"" + jsonPath + "\"";
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = dest, WorkingDirectory = updatesFolder, Arguments = args,
                WindowStyle = ProcessWindowStyle.Normal, Verb = "runas", UseShellExecute = true
            };

            var process = new Process { StartInfo = psi };
            // The method does not wait for the updater to exit; it only throws when Start returns
            // false.
            if (!process.Start())
                throw new Exception("Failed to start update process: " + dest);
        }

        /// <summary>
        /// Orders by parsed Version, so 10.0 sorts above 9.5, which a string sort would reverse.
        /// </summary>
        protected IReadOnlyArray<AppUpdate> FilterUpdates(AppUpdates updates)
        {
            return ReadOnlyArray.ToReadOnly(
                from r in updates.Releases
                where IsCompatible(r)
                orderby new Version(r.Version) descending
                select r);
        }

        /// <summary>
        /// The platform name must match, ignoring case. Retail builds take releases with no SKU or
        /// a matching one, and other builds require a matching SKU. MinVersion and MaxVersion are
        /// inclusive bounds when present.
        /// </summary>
        protected bool IsCompatible(AppUpdate update)
        {
            if (!Globals.Platform.Runtime.GetName(true).Equals(update.Platform, StringComparison.OrdinalIgnoreCase))
                return false;

            bool updateSpecifiesSku = !string.IsNullOrWhiteSpace(update.Sku);
            bool currentSkuIsRetail = Globals.Sku.IsEquivalent(Constants.RetailSku);
            if (currentSkuIsRetail && updateSpecifiesSku)
            {
                if (!Globals.Sku.IsNameMatch(update.Sku))
                    return false;
            }
            else if (!currentSkuIsRetail)
            {
                if (!updateSpecifiesSku || !Globals.Sku.IsNameMatch(update.Sku))
                    return false;
            }

            var current = OblaRoContext.Version;
            if (update.MinVersion != null && new Version(update.MinVersion) > current)
                return false;
            if (update.MaxVersion != null && new Version(update.MaxVersion) < current)
                return false;

            return true;
        }

        protected virtual string GetDownloadUri(string filename)
        {
            string root = Properties.Resources.App_UpdatesRoot;
            return System.IO.Path.Combine(root, "setup", filename);
        }

        /// <summary>
        /// Both paths are made absolute, and the root gets exactly one trailing separator, so a
        /// sibling such as Updates2 is not taken as inside Updates. An empty folder means the
        /// current directory.
        /// </summary>
        private static bool IsInsideFolder(string path, string folder)
        {
            string root = System.IO.Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            root = root.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private readonly Func<IAppUpdateConfirmViewModel> _confirmModel;
    }
}
