/*
 * Turns a requested import format and a set of paths into import objects, runs them one after
 * another while tracking progress, and settles ID conflicts for scripts and depositions before
 * they are stored. CreateImports keeps only the paths that pass a format-specific check and wraps
 * each one in an import that is handed this context. Umbrella formats call CreateImports again for
 * each of their subformats and join the results. Import pulls items through TryGetNextImport and
 * records failures on the status. ConfirmId may prompt the user, and an "apply to all" answer is
 * kept in instance state so later calls on the same context reuse it.
 */
using Autofac;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO.Export;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using OblaRo.Commands;
using System.Linq;

namespace OblaRo.IO.Import
{
    /// <summary>
    /// Registered per dependency, so each resolved instance keeps its own remembered conflict
    /// answers in _updateAllExistingScripts and IdConflictHandlingMode.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IImportContext) })]
    public class ImportContext : CaseScopedContext, IImportContext
    {

        #region Fields

        // Used only through the AudiovisualProbe property below.
        readonly IMediaContext _mediaContext;
        // Factory for the script ID conflict dialog. It is called again for each script conflict
        // that needs the user, so no dialog state carries over between records.
        readonly Func<ICaseContext, IImportScriptsViewModel> _importScriptModel;
        // Only ever set to true, after the user chooses to update an existing list with
        // ApplyToAllExistingIDs. Once true, every later script conflict on this instance skips
        // both the repository lookup and the dialog.
        bool? _updateAllExistingScripts;

        #endregion

        #region Constructors

        // The base class receives the case and application contexts. CaseContext and
        // OblaRoContext, which back Repository, CasePaths and AppSettings, come from there.
        public ImportContext(ImportSettings settings, ICaseContext caseContext,
            Func<ICaseContext, IImportScriptsViewModel> importScriptModel, INavigationService navigationService, IBatesNumberingService batesService,
            ITranscriptToolkit transcriptToolkit, IFileManager fileManager, IMediaProvider mediaProvider,
            IMediaContext mediaContext, ICommandManager commandManager,
            IOblaRoContext oblaRoContext)
            : base(caseContext, oblaRoContext)
        {
            Settings = settings;
            FileManager = fileManager;
            TranscriptToolkit = transcriptToolkit;
            NavigationService = navigationService;
            BatesService = batesService;
            MediaProvider = mediaProvider;
            CommandManager = commandManager;

            _mediaContext = mediaContext;
            _importScriptModel = importScriptModel;
        }

        #endregion

        #region Properties

        // Import Settings
        public IdImportStatus IdConflictHandlingMode { get; set; }

        // Services
        public ImportSettings Settings { get; }
        public ITranscriptToolkit TranscriptToolkit { get; }
        public INavigationService NavigationService { get; }
        public IBatesNumberingService BatesService { get; }
        public IFileManager FileManager { get; }
        public IMediaProvider MediaProvider { get; }

        // Read on each access, so it always reflects the case context's current repository.
        public IRepository Repository
        {
            get { return CaseContext.Repository; }
        }

        public ICasePaths CasePaths
        {
            get { return CaseContext.CasePaths; }
        }

        public IAppSettings AppSettings
        {
            get { return OblaRoContext.AppSettings; }
        }

        public ICommandManager CommandManager { get; }

        // Media Service
        public IAudiovisualProbe AudiovisualProbe
        {
            get { return _mediaContext.AudiovisualProbe; }
        }

        public ImportedMediaRemapping? FoundMediaRemapping { get; set; }

        #endregion

        #region Methods

        // Reads both flags straight from Settings, with no per-record lookup or prompt.
        public void GetImportMode(out bool updateIfExisting, out bool createBackup)
        {
            createBackup = Settings.CreateBackupWhenUpdating;
            updateIfExisting = Settings.UpdateExistingRecords;
        }

        // Deposition is matched before IScriptRecord, so a record that fits both patterns takes
        // the deposition path. Any other record skips the repository check and keeps its ID; only
        // Settings decides whether a backup is made.
        public async Task<IdImportStatus> ConfirmId(IL1Media record)
        {
            switch (record)
            {
                case Deposition deposition:
                    return await ConfirmId(deposition);

                case IScriptRecord scriptRecord:
                    return await ConfirmId(scriptRecord);

                default:
                    return Settings.CreateBackupWhenUpdating ? IdImportStatus.Import_UsingOriginalId_WithBackup : IdImportStatus.Import_UsingOriginalId_WithoutBackup;
            }
        }

        /// <summary>
        /// Generates a list of import sources based on the specified source format and paths.
        /// </summary>
        /// <param name="format">The format of the import source.</param>
        /// <param name="paths">The collection of paths to the import source files.</param>
        /// <param name="parent">The parent record to establish import context.</param>
        /// <returns> A read-only list of import sources.</returns>
        public IReadOnlyArray<IImport> CreateImports(ImportFormat format, IReadOnlyArray<string> paths, IParentRecord? parent)
        {
            // A path that fails every check for the format is silently dropped. A path can also
            // yield more than one import under an umbrella format if it passes several checks.
            // Example: Notebooks with "a.txt" and "b.xml" runs the text, XML and package branches
            // and joins their arrays. That gives one text import and one XML import if the file
            // manager accepts those paths.
            switch (format)
            {
                case ImportFormat.MediaNames:
                case ImportFormat.MediaNamesAsText:
                    // The file manager decides what counts as a text path, unlike the transcript
                    // branches below, which match one exact extension.
                    return paths.Where(FileManager.IsTextPath).SelectToArray(p => new NamesTextImport(p, this)).AsReadOnlyArray<IImport>();

                case ImportFormat.MediaBatesNumbers:
                case ImportFormat.MediaBatesNumbersAsText:
                    return paths.Where(FileManager.IsTextPath).SelectToArray(p => new BatesNumbersTextImport(p, this)).AsReadOnlyArray<IImport>();

                case ImportFormat.Treatments:
                case ImportFormat.TreatmentsAsXml:
                    return paths.Where(FileManager.IsXmlPath).SelectToArray(p => new TreatmentXmlImport(p, this)).AsReadOnlyArray<IImport>();

                case ImportFormat.Notebooks:
                    // Each recursive call receives the same parent, so every subformat resolves
                    // its own parent from it.
                    var textSources = CreateImports(ImportFormat.NotebooksAsText, paths, parent);
                    var xmlSources = CreateImports(ImportFormat.NotebooksAsXml, paths, parent);
                    var packageSources = CreateImports(ImportFormat.AnyAsPackage, paths, parent);
                    return new CompositeReadOnlyArray<IImport>(new[] { textSources, xmlSources, packageSources });

                case ImportFormat.NotebooksAsText:
                    return paths.Where(FileManager.IsTextPath).SelectToArray(p => new NotebooksTextImport(p, parent as Notebook, this)).AsReadOnlyArray<IImport>();

                case ImportFormat.NotebooksAsXml:
                    return paths.Where(FileManager.IsXmlPath).SelectToArray(p => new NotebooksXmlImport(p, parent as Notebook, this)).AsReadOnlyArray<IImport>();

                case ImportFormat.AnyAsPackage:
                    // parent as Notebook gives null when the parent is not a notebook, so the
                    // package import then runs without one.
                    return paths.Where(FileManager.IsPackagePath).SelectToArray(p => new PackageImport(p, true, true, true, true, parent as Notebook, this)).AsReadOnlyArray<IImport>();

                case ImportFormat.Transcripts:
                    var wordSources = CreateImports(ImportFormat.TranscriptsAsWord, paths, parent);
                    var cmsSources = CreateImports(ImportFormat.TranscriptsAsCms, paths, parent);
                    var saSources = CreateImports(ImportFormat.TranscriptsAsSanction, paths, parent);
                    var txtSources = CreateImports(ImportFormat.TranscriptsAsText, paths, parent);
                    var itexSources = CreateImports(ImportFormat.TranscriptsAsXml, paths, parent);
                    var srtSources = CreateImports(ImportFormat.TranscriptsAsSubRip, paths, parent);
                    // The array order here is the order Import runs them: XML, text, Sanction,
                    // CMS, Word, then SubRip. This differs from the order in which the lists were
                    // built.
                    return new CompositeReadOnlyArray<IImport>(new[] { itexSources, txtSources, saSources, cmsSources, wordSources, srtSources });

                case ImportFormat.TranscriptsAsCms:
                    // PathHelper.HasExtension accepts only the one listed extension, here ".cms".
                    return paths.Where(p => PathHelper.HasExtension(p, ".cms")).SelectToArray(p => new TranscriptsCmsImport(p, this)).AsReadOnlyArray<IImport>();

                case ImportFormat.TranscriptsAsSanction:
                    return paths.Where(p => PathHelper.HasExtension(p, ".mdb")).SelectToArray(p => new TranscriptsSanctionImport(p, this)).AsReadOnlyArray<IImport>();

                case ImportFormat.TranscriptsAsSubRip:
                    return paths.Where(p => PathHelper.HasExtension(p, ".srt")).SelectToArray(p => new TranscriptsSubRipImport(p, this)).AsReadOnlyArray<IImport>();

                case ImportFormat.TranscriptsAsText:
                    return paths.Where(p => PathHelper.HasExtension(p, ".txt")).SelectToArray(p => new TranscriptsTextImport(p, this)).AsReadOnlyArray<IImport>();

                case ImportFormat.TranscriptsAsXml:
                    return paths.Where(p => PathHelper.HasExtension(p, ".xml")).SelectToArray(p => new TranscriptsXmlImport(p, this)).AsReadOnlyArray<IImport>();

                case ImportFormat.TranscriptsAsWord:
                    return paths.Where(p => PathHelper.HasExtension(p, ".docx")).SelectToArray(p => new TranscriptsWordImport(p, this)).AsReadOnlyArray<IImport>();

                case ImportFormat.DesignationScripts:
                    var desScriptsAsTextSources = CreateImports(ImportFormat.DesignationScriptsAsText, paths, parent);
                    var desScriptsAsXmlSources = CreateImports(ImportFormat.DesignationScriptsAsXml, paths, parent);
                    var desScriptsAsTextMapSources = CreateImports(ImportFormat.DesignationScriptsTextMap, paths, parent);
                    return new CompositeReadOnlyArray<IImport>(new[] { desScriptsAsTextSources, desScriptsAsXmlSources, desScriptsAsTextMapSources });

                case ImportFormat.DesignationScriptsAsText:
                    // Picks the parent script in this order: the parent itself if it is a
                    // DesignationScript, then the owning script if it is a DesignationScene,
                    // otherwise null. The same parent is also passed on separately as a Notebook
                    // when it is one.
                    var desScriptsAsTextParent = parent as DesignationScript ?? (parent as DesignationScene)?.Parent;
                    return paths.Where(FileManager.IsTextPath).SelectToArray(p => new ScenesTextImport<DesignationScript, DesignationScene>(p, desScriptsAsTextParent, parent as Notebook, this)).AsReadOnlyArray<IImport>();

                case ImportFormat.DesignationScriptsTextMap:
                    var desScriptsAsTextMapParent = parent as DesignationScript ?? (parent as DesignationScene)?.Parent;
                    return paths.Where(FileManager.IsTextMapPath).SelectToArray(p => new ScenesTextMapImport(p, desScriptsAsTextMapParent, parent as Notebook, this)).AsReadOnlyArray<IImport>();

                case ImportFormat.DesignationScriptsAsXml:
                    var desScriptsAsXmlParent = parent as DesignationScript ?? (parent as DesignationScene)?.Parent;
                    return paths.Where(FileManager.IsXmlPath).SelectToArray(p => new ScenesXmlImport<DesignationScript, DesignationScene>(p, desScriptsAsXmlParent, parent as Notebook, this)).AsReadOnlyArray<IImport>();

                case ImportFormat.MediaScripts:
                    var mediaScriptsAsTextSources = CreateImports(ImportFormat.MediaScriptsAsText, paths, parent);
                    var mediaScriptsAsXmlSources = CreateImports(ImportFormat.MediaScriptsAsXml, paths, parent);
                    return new CompositeReadOnlyArray<IImport>(new[] { mediaScriptsAsTextSources, mediaScriptsAsXmlSources });

                case ImportFormat.MediaScriptsAsText:
                    // Same resolution as the designation branches, using MediaScript and
                    // MediaScene.
                    var mediaScriptsAsTextParent = parent as MediaScript ?? (parent as MediaScene)?.Parent;
                    return paths.Where(FileManager.IsTextPath).SelectToArray(p => new ScenesTextImport<MediaScript, MediaScene>(p, mediaScriptsAsTextParent, parent as Notebook, this)).AsReadOnlyArray<IImport>();

                case ImportFormat.MediaScriptsAsXml:
                    var mediaScriptsAsXmlParent = parent as MediaScript ?? (parent as MediaScene)?.Parent;
                    return paths.Where(FileManager.IsXmlPath).SelectToArray(p => new ScenesXmlImport<MediaScript, MediaScene>(p, mediaScriptsAsXmlParent, parent as Notebook, this)).AsReadOnlyArray<IImport>();

                case ImportFormat.TimelineScripts:
                case ImportFormat.TimelineScriptsAsXml:
                    // Timeline scripts have only an XML importer, so both formats share this
                    // branch.
                    var timelineScriptsAsXmlParent = parent as TimelineScript ?? (parent as TimelineScene)?.Parent;
                    return paths.Where(FileManager.IsXmlPath).SelectToArray(p => new ScenesXmlImport<TimelineScript, TimelineScene>(p, timelineScriptsAsXmlParent, parent as Notebook, this)).AsReadOnlyArray<IImport>();

                case ImportFormat.Unknown:
                default:
                    // An unrecognised format returns an empty array rather than throwing.
                    return ReadOnlyArray<IImport>.Empty;
            }
        }

        // Runs imports one at a time, in array order, and each one is awaited before the next is
        // fetched.
        public async Task Import(IReadOnlyArray<IImport> imports, IExecutionStatus status)
        {
            Guard.IsNotNull(imports, nameof(imports));

            int currentIndex = -1;
            float progress = 0.0f;
            // Each import gets an equal share of the progress. Example: 4 imports gives 0.25 each.
            // With 0 imports the division gives infinity, but the loop never runs.
            float progressEach = 1.0f / imports.Count;
            int importIndex = 0;

            while (TryGetNextImport(ref currentIndex, imports, out IImport import))
            {
                // Checked before each import, so a cancel request ends the whole run by throwing
                // to the caller. An OperationCanceledException raised inside an import is instead
                // swallowed and the loop moves on.
                status.ThrowIfCancellationRequested();

                try
                {
                    status.Message = $"Importing '{import.DisplayName}'...";
                    status.PercentComplete = progress;
                    await import.Import(status.ToRange(progressEach));
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    // Adds the failure to the status and continues with the next import, so one
                    // bad file does not stop the batch.
                    status.Exceptions.AddImportExceptions(ex, import);
                }
                finally
                {
                    // Runs on success, failure and internal cancellation alike, so the bar always
                    // advances. Progress is recomputed as share × count instead of being summed.
                    // Example: after the 3rd of 4 imports it is 0.75.
                    importIndex++;
                    progress = progressEach * importIndex;
                    status.PercentComplete = progress;
                }
            }

            // HasErrors also reflects exceptions added to the status by earlier code or by the
            // imports themselves.
            status.Message = status.HasErrors ? $"Import completed with errors." : $"Import complete.";
        }

        /// <summary>
        /// Thread-safe access to read the next import from a collection. 
        /// </summary>
        /// <param name="currentIndex">The current index.</param>
        /// <param name="source">The next import.</param>
        /// <param name="sources">The list of imports to be read from.</param>
        /// <returns>True if successful; otherwise, false if no more items.</returns>
        protected bool TryGetNextImport(ref int currentIndex, IReadOnlyArray<IImport> sources, [NotNullWhen(true)] out IImport? source)
        {
            // Cleared up front so the out value is null whenever false is returned.
            source = null;

            // Taken on the base class's SyncLock, so callers sharing this context get distinct
            // indices.
            using (var l = TimedLocker.Lock(SyncLock))
            {
                // currentIndex starts at -1, so the first call reads index 0. Example: Count 3
                // gives indices 0, 1, 2, then false when index reaches 3.
                var index = currentIndex + 1;
                if (sources.Count == 0 || index > sources.Count - 1)
                {
                    // currentIndex is left unchanged when nothing remains, so repeated calls keep
                    // returning false.
                    return false;
                }

                source = sources[index];
                currentIndex = index;
            }

            return true;
        }

        private async Task<IdImportStatus> ConfirmId(IScriptRecord script)
        {
            // Takes the backup choice from Settings here, not from the dialog answer that set the
            // flag.
            if (_updateAllExistingScripts == true)
            {
                return Settings.CreateBackupWhenUpdating ? IdImportStatus.Import_UsingOriginalId_WithBackup : IdImportStatus.Import_UsingOriginalId_WithoutBackup;
            }

            var originalId = script.Id;
            string firstAvailableId;
            using (var repo = await Repository.OpenRead())
            {
                // Looks up the first free ID starting from the incoming one. If that equals the
                // incoming ID, nothing in the case holds it yet.
                firstAvailableId = await BarcodeHelper.GetFirstAvailableId(originalId, repo);
            }

            // eg A1234-20260101-1 is an existing DS ID and there is an existing DS with ID A1234-20260101-2 

            if (originalId == firstAvailableId)
            {
                // Just import with the imported ID
                return IdImportStatus.Import_UsingOriginalId_WithoutBackup;
            }

            // Reached only when the incoming ID is already taken. The dialog offers the first free
            // ID as the suggested new list ID.
            var dialog = _importScriptModel(CaseContext);

            // Any script that is not a DesignationScript, including timeline scripts, is shown as
            // MediaScripts.
            dialog.Format = script is DesignationScript ? ImportFormat.DesignationScripts : ImportFormat.MediaScripts;
            dialog.OriginalListID = originalId;
            dialog.NewListID = firstAvailableId;

            var result = await dialog.ShowDialog();

            if (result == DialogResult.Cancel)
            {
                return IdImportStatus.DoNotImport_UserCancelled;
            }

            // A null ID or name from the dialog leaves that field on the record as it was.
            if (dialog.CreateNewList)
            {
                var id = dialog.NewListID;
                var name = dialog.NewListName;
                if (id != null)
                {
                    script.Id = id;
                }

                if (name != null)
                {
                    script.Name = name;
                }

                return IdImportStatus.Import_UsingUpdatedId;
            }

            // The only choices left are creating a new list or updating the existing one. Any
            // other dialog state fails this guard.
            Guard.IsTrue(dialog.UpdateExistingRecords, "updateExisting");

            // Remembered only on the update path, so a later "create new list" answer for another
            // script does not clear it.
            if (dialog.ApplyToAllExistingIDs)
            {
                _updateAllExistingScripts = true;
            }

            // Here the dialog answer decides the backup, unlike the cached path above, which uses
            // Settings.
            return dialog.BackupBeforeUpdating ? IdImportStatus.Import_UsingOriginalId_WithBackup : IdImportStatus.Import_UsingOriginalId_WithoutBackup;
        }

        private async Task<IdImportStatus> ConfirmId(Deposition deposition)
        {
            // Starts from the remembered mode, which is Unspecified until the user ticks "apply to
            // all".
            var handling = IdConflictHandlingMode;
            var originalId = deposition.Id;

            string availableId;
            using (var repo = await Repository.OpenRead())
            {
                availableId = await BarcodeHelper.GetFirstAvailableId(originalId, repo);
            }

            if (originalId == availableId)
            {
                // This will only apply to non-backup situations so import can still continue 
                handling = IdImportStatus.Import_UsingOriginalId_WithoutBackup;
            }

            if (handling != IdImportStatus.Unspecified)
            {
                // Only the updated-ID mode rewrites the record. Any other remembered mode, such as
                // DoNotImport_MatchesExisting after an earlier "Skip" applied to all, is returned
                // as is.
                if (handling == IdImportStatus.Import_UsingUpdatedId)
                {
                    deposition.Id = availableId;
                }

                return handling;
            }
            else
            {
                var msg = NavigationService.CreateMessageDialog();
                var messageText = $"A transcript with the ID '{originalId}' already exists.{Str.Nl2}Do you want to continue importing the transcript? It will be assigned the next available ID: '{availableId}'.";

                msg.Icon = MessageBoxIcon.Warning;
                msg.ButtonOrder = MessageBoxButtonOrder.YesNoCancel;
                msg.ApplyToAll = false;
                msg.IsApplyToAllVisible = true;

                msg.Configure(messageText, "ID Conflict", "Continue", "Skip");

                // Only Yes renumbers the deposition. Skip and Cancel both lead to
                // DoNotImport_MatchesExisting.
                if (await msg.ShowDialog() == DialogResult.Yes)
                {
                    deposition.Id = availableId;
                    handling = IdImportStatus.Import_UsingUpdatedId;
                }
                else
                {
                    handling = IdImportStatus.DoNotImport_MatchesExisting;
                }

                // Storing the answer sends later conflicts on this instance through the branch
                // above without a prompt.
                if (msg.ApplyToAll)
                {
                    IdConflictHandlingMode = handling;
                }

                return handling;
            }
        }

        #endregion

    }
}
