/*
 * Registers user-chosen media files and folders with the current case, then can build a notebook
 * tree for them and import any transcript sources. ExecuteOverride gets candidates from the case's
 * media registrar, lets the user confirm them in a dialog, registers the confirmed ones and, if
 * asked, calls AddToNotebook. AddToNotebook mirrors the source folder layout as container
 * notebooks, adds one notebook per registered media and per native file, and writes the whole tree
 * in one read-write repository session. Transcript sources skip notebook building and are passed
 * to the Import command last.
 */
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels.MediaRegistration;
using OblaRo.Collections;
using OblaRo.IO.Import;
using OblaRo.Threading;
using OblaRo.Comparers;
using OblaRo.IO;
using OblaRo.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Commands
{
    public interface IRegisterMediaCommand : ICommand<IRegisterMediaParameter> { }

    /// <summary>
    /// One shared instance serves every execution, so per-run data lives in locals and parameters,
    /// not in fields.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IRegisterMediaCommand))]
    public class RegisterMediaCommand : CaseScopedCommand<IRegisterMediaParameter>, IRegisterMediaCommand
    {
        /// <summary>
        /// Called once per execution to build a fresh registration dialog model for the given case.
        /// </summary>
        private readonly Func<ICaseContext, IMediaRegistrationViewModel> _mediaRegistrationModelFactory;
        /// <summary>
        /// Lazy so the data context is resolved only on first use of DataContext, which happens
        /// when the first Notebook is built.
        /// </summary>
        private readonly Lazy<IDataContext> _dataContext;

        public RegisterMediaCommand(
            Func<ICaseContext, IMediaRegistrationViewModel> mediaRegistrationModelFactory,
            Lazy<IDataContext> dataContext,
            ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Add Media";
            _mediaRegistrationModelFactory = mediaRegistrationModelFactory;
            _dataContext = dataContext;
            IsLongRunning = true;
        }

        protected override bool CanExecuteOverride(
            IRegisterMediaParameter param,
            ICaseContext caseContext)
        {
            // The comparison with true makes a null parameter or null Paths count as not
            // executable, the same as an empty list.
            return param?.Paths?.Any() == true;
        }

        protected override async Task<CommandResult> ExecuteOverride(
            IRegisterMediaParameter param,
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            var paths = param?.Paths ?? ReadOnlyArray<string>.Empty;
            if (param == null || paths.Count == 0)
                return CommandResult.Cancelled;
            
            var registrations = ReadOnlyArray<MediaRegistration>.Empty;
            // Transcript sources are found once from the original paths; they are later left out
            // of notebook building and handed to the Import command at the end.
            var transcriptPaths = PathHelper.FindTranscriptImportSources(paths);

            try
            {
                // Registration gets half of the progress range when notebooks will be created and
                // all of it otherwise; the notebook phase takes the other half.
                var registerStatus = status.ToRange(param.CreateNotebooks ? 0.5f : 1.0f);
                registrations = caseContext.MediaRegistrar
                    .CreateRegistrations(paths, token: registerStatus.CancellationToken)
                    .OrderBy(f => f.L1Media.Id, BarcodeComparer.Default)
                    .ToReadOnly();

                // When no candidates are found, the dialog is skipped and progress is still
                // completed, and notebook building still runs with no registrations, so native
                // files can still get notebooks.
                if (registrations.Any())
                {
                    var registrationViewModel = _mediaRegistrationModelFactory(caseContext);
                    registrationViewModel.RegistrationCandidates.SetItems(
                        registrations,
                        registerStatus.CancellationToken);

                    if (await registrationViewModel.ShowDialog() != DialogResult.Yes)
                        return CommandResult.Cancelled;

                    CommandContext.Messenger.Notify(Properties.Resources.Notification_AddingMedia);
                    // Replaced by the dialog's result, so only the candidates the user kept are
                    // registered and later get notebooks.
                    registrations = registrationViewModel.Registrations;

                    await caseContext.MediaRegistrar.RegisterMedia(registrations, registerStatus);

                    CommandContext.Messenger.Notify(Properties.Resources.Notification_FinishedAddingMedia);
                }

                registerStatus.SetPercentComplete(1.0f, 1.0f);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during registration returns before notebook building and transcript
                // import.
                return CommandResult.Cancelled;
            }
            catch (Exception e)
            {
                Log.Error(
                    Properties.Resources.MediaRegistration_Error,
                    LogAspect.Media_Registration,
                    e.ToString());

                return CommandResult.FromHandledException(e);
            }

            var notebooks = ReadOnlyArray<Notebook>.Empty;
            if (param.CreateNotebooks)
            {
                try
                {
                    var notebooksStatus = status.ToRange(0.5f);
                    notebooksStatus.Message = "Adding to notebooks...";

                    // The set difference keeps paths that are not transcript sources; transcript
                    // files inside folders are dropped later by AddNativePaths.
                    var nonTranscriptPaths = paths.Except(transcriptPaths).ToReadOnly();

                    notebooks = await AddToNotebook(
                        nonTranscriptPaths,
                        registrations,
                        param.AddToDestinationNotebook,
                        param.AddToDestinationAtIndex,
                        caseContext,
                        notebooksStatus);
                }
                catch (OperationCanceledException)
                {
                    return CommandResult.Cancelled;
                }
                catch (Exception e)
                {
                    Log.Error(
                        "An error occurred while adding the media to the notebook.",
                        LogAspect.Media_Registration,
                        e.ToString());

                    return CommandResult.FromHandledException(e);
                }
            }

            if (transcriptPaths.Any())
            {
                var importParam = new ImportCommandParameter
                {
                    Format = ImportFormat.Transcripts,
                    Paths = transcriptPaths
                };

                // Runs only after registration and any notebook building have finished.
                await CommandContext.CommandManager.Commands.Import.Execute(importParam);
            }

            return CommandResult.Completed;
        }

        private async Task<IReadOnlyArray<Notebook>> AddToNotebook(
            IReadOnlyArray<string> sourcePaths,
            IReadOnlyArray<MediaRegistration> registrations,
            Notebook parent,
            int index,
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            // Cancellation is checked once here; an empty run returns before the repository is
            // opened.
            status.ThrowIfCancellationRequested();

            if (sourcePaths.Count == 0 && registrations.Count == 0)
                return ReadOnlyArray<Notebook>.Empty;

            var notebooks = new List<Notebook>();

            // Media notebooks are built first and natives second, both into the same list, so a
            // folder notebook made for media is reused by a native file under the same folder
            // name. Each phase gets 0.4 of the range and 0.8 is set after the inserts.
            BuildNotebooksForMedia(registrations, sourcePaths, parent != null, notebooks, status.ToRange(0.4f));
            await BuildNotebooksForNative(sourcePaths, parent != null, notebooks, caseContext, status.ToRange(0.4f));

            var addedNotebooks = notebooks.AsReadOnlyArray();
            // The repository is disposed in the finally block even on failure, and nothing is
            // committed until every generation has been inserted.
            var repo = await caseContext.Repository.OpenReadWrite();

            try
            {
                // Only the top-level notebooks are inserted here, at the given index under the
                // parent or among the root notebooks.
                if (parent != null)
                    await repo.InsertChildren(parent, index, addedNotebooks);
                else
                    await repo.InsertRootNotebooks(index, addedNotebooks);

                status.PercentComplete = 0.8f;

                var generation = addedNotebooks;
                var parents = generation;

                // Inserts the tree one level at a time. For example, folder A holding folder B
                // holding a media notebook: pass one reorders A's children and inserts [B]; pass
                // two inserts [media]; pass three finds no parents, inserts an empty generation
                // and stops.
                do
                {
                    parents = generation.Where(n => n.HasChildren).ToReadOnly();
                    foreach (var p in parents)
                        p.Children.ReassignDisplayOrder();

                    generation = parents.SelectMany(n => n.Children).ToReadOnly();
                    await repo.Insert(generation);
                }
                while (parents.Count > 0); 

                status.PercentComplete = 0.9f;
                await repo.CommitChanges();
                status.PercentComplete = 1.0f;

                return addedNotebooks;
            }
            finally
            {
                repo?.Dispose();
            }
        }

        private void BuildNotebooksForMedia(
            IReadOnlyArray<MediaRegistration> registrations,
            IReadOnlyArray<string> sourcePaths,
            bool hasNotebookParent,
            List<Notebook> all,
            IExecutionStatus status)
        {
            // With no registrations this divides by zero, but the loop below does not run, so
            // progress is never touched.
            float each = 1.0f / registrations.Count;

            foreach (var reg in registrations.WhereNotNull())
            {
                // Example: source folder C:\in\A and media at C:\in\A\B\f.x give base path C:\in
                // and relative path A\B\f.x.
                var sourceRootPath = FindRootSourcePath(reg.SourcePath, sourcePaths, hasNotebookParent, out var basePath, out var relPath);
                // Media that is not file-shared is placed under its folder: A\B\f.x becomes A\B. A
                // path with no folder part is left unchanged.
                if (!reg.L1Media.IsFileShared)
                {
                    // We only support a single level of MediaFolder nesting so we shouldn't find a root path that contains a file.
                    // Instead find the folder on this path and remove the filename.
                    var folderPath = System.IO.Path.GetDirectoryName(relPath);
                    if (!string.IsNullOrEmpty(folderPath))
                        relPath = folderPath;
                }

                // A null result means no folder level, so the notebook is added to the top-level
                // list.
                var parentNotebook = FindOrAddNotebookForFolder(basePath, relPath, all);
                var notebook = new Notebook(DataContext) { Attachment = reg.L1Media };

                (parentNotebook?.Children as ICollection<Notebook> ?? all).Add(notebook);

                status.PercentComplete += each;
            }
        }

        private async Task BuildNotebooksForNative(
            IReadOnlyArray<string> sourcePaths,
            bool hasNotebookParent,
            List<Notebook> all,
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            // Native paths come from the full source list; the divisor below is zero when none are
            // found, but the loop then does not run.
            var nativePaths = GetNativePaths(sourcePaths, caseContext.MediaRegistrar);
            float each = 1.0f / nativePaths.Count;

            foreach (var path in nativePaths)
            {
                var sourceRootPath = FindRootSourcePath(path, sourcePaths, hasNotebookParent, out var basePath, out var relPath);
                // The relative path still ends with the file name here; FindOrAddNotebookForFolder
                // strips it because the combined path is a file.
                var nativeParent = FindOrAddNotebookForFolder(basePath, relPath, all);

                // If the native file is not in the native folder then this a legacy case that points to an arbitrary location
                // and we need to copy it to the case's native folder and update the file path to point to the copy
                var nativeCaseFolderPath = caseContext.CasePaths.GetAbsoluteFolderPath(CaseFolder.Native);
                // The destination mirrors the relative path under the case's native folder and is
                // used only when the file has to be copied.
                var destinationPath = Path.Combine(nativeCaseFolderPath, relPath);
                if (CommandContext.FileManager.TryGetRelativePath(nativeCaseFolderPath, path, out var nativeRelativePath))
                {
                    relPath = nativeRelativePath; // The native file is located in the native case folder
                }
                else
                {
                    // The native file is not located in the native case folder; copy it to the native case folder
                    destinationPath = CommandContext.FileManager.GetFirstAvailableFilePath(destinationPath);
                    // GetFirstAvailableFilePath may pick a different name, so the folder is made
                    // for that final path before copying.
                    CommandContext.FileManager.EnsureFolder(Path.GetDirectoryName(destinationPath));
                    await CommandContext.FileManager.CopyFile(path, destinationPath);

                    // Recomputed from the copy, so the notebook name matches the file actually
                    // written, including any renamed one.
                    CommandContext.FileManager.TryGetRelativePath(nativeCaseFolderPath, destinationPath, out relPath);
                }

                var notebook = new Notebook(DataContext) { Name = relPath, IsNative = true };
                (nativeParent?.Children as ICollection<Notebook> ?? all).Add(notebook);

                status.PercentComplete += each;
            }
        }

        /// <summary>
        /// Returns the first source path for which TryGetRelativePath succeeds, so with overlapping
        /// sources the order of the list decides. Example: a file source C:\in\A\f.x with no parent
        /// notebook gives base C:\in and relative A\f.x, so the file is wrapped in folder A; with a
        /// parent it gives base C:\in\A and relative f.x, so the file lands at the top level.
        /// </summary>
        private string FindRootSourcePath(
            string path,
            IReadOnlyArray<string> rootSourcePaths,
            bool hasNotebookParent,
            out string basePath,
            out string relativePath)
        {
            basePath = string.Empty;
            relativePath = string.Empty;

            foreach (var srcPath in rootSourcePaths)
            {
                if (CommandContext.FileManager.TryGetRelativePath(srcPath, path, out _))
                {
                    var isSourceFile = CommandContext.FileManager.IsFile(srcPath);
                    basePath = Path.GetDirectoryName(srcPath);

                    if (isSourceFile && !hasNotebookParent)
                        basePath = Path.GetDirectoryName(basePath);

                    CommandContext.FileManager.TryGetRelativePath(basePath, path, out relativePath);

                    return srcPath;
                }
            }

            // A path that matches no source throws here; the return below only satisfies the
            // compiler.
            Guard.ThrowUnexpected(nameof(FindRootSourcePath));
            return string.Empty;
        }

        private Notebook FindOrAddNotebookForFolder(
            string basePath,
            string relativePath,
            List<Notebook> all)
        {
            var absPath = Path.Combine(basePath, relativePath);
            // When the combined path is a file, both paths are cut to their folder, so callers may
            // pass a file path or a folder path.
            if (CommandContext.FileManager.IsFile(absPath))
            {
                absPath = Path.GetDirectoryName(absPath);
                relativePath = Path.GetDirectoryName(relativePath);
            }

            if (relativePath == string.Empty)
                return null;

            // Empty parts are removed, so a path made only of separators creates nothing and
            // returns null.
            var pathParts = relativePath.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            var directoryDepth = pathParts.Length;
            var currentNotebookCollection = all as ICollection<Notebook>;

            for (int i = 0; i < directoryDepth; i++)
            {
                var currentFolder = pathParts[i];

                // Let's see if it already exists
                var existingNotebook = currentNotebookCollection.FirstOrDefault(c => c.IsContainer && c.Name == currentFolder);
                // Only container notebooks with the exact same name are reused; a media or native
                // notebook of that name never is.
                if (existingNotebook == null)
                {
                    // It doesn't exist - create it now
                    existingNotebook = new Notebook(DataContext) { Name = currentFolder };
                    currentNotebookCollection.Add(existingNotebook);
                }

                // If this is the last folder name in the path, e.g. 'MyCoolProjects\MyProject', then 'MyProject' is the last folder name.
                if (i == directoryDepth - 1)
                {
                    return existingNotebook;
                }

                // If this was NOT the last folder, then keep searching down the chain in its children
                currentNotebookCollection = existingNotebook.Children;
            }

            return null;
        }

        private IReadOnlyArray<string> GetNativePaths(
            IReadOnlyArray<string> paths,
            IMediaRegistrar registrar)
        {
            List<string> nativePaths = new();
            foreach (var path in paths)
                AddNativePaths(path, nativePaths, registrar);

            return nativePaths.AsReadOnlyArray();
        }

        /// <summary>
        /// Walks files and folders recursively. It keeps files that are not transcript sources, are
        /// not valid registration files, do not start with a dot, have an extension and are not
        /// hidden. Dot-named or hidden folders are not entered.
        /// </summary>
        private void AddNativePaths(string path, List<string> nativePaths, IMediaRegistrar registrar)
        {
            try
            {
                if (PathHelper.IsValidTranscriptImportSource(path))
                    return;

                if (CommandContext.FileManager.IsFile(path))
                {
                    var result = !registrar.IsValidRegistrationFilePath(path);
                    if (result && System.IO.Path.GetFileName(path).StartsWith("."))
                        result = false;
                    if (result && string.IsNullOrWhiteSpace(System.IO.Path.GetExtension(path)))
                        result = false;

                    var isHidden = new DirectoryInfo(path).Attributes.HasFlag(System.IO.FileAttributes.Hidden);
                    if (result && !isHidden)
                        nativePaths.Add(path);
                }
                else if (CommandContext.FileManager.IsFolder(path))
                {
                    var isHidden = new DirectoryInfo(path).Attributes.HasFlag(System.IO.FileAttributes.Hidden);
                    if (!System.IO.Path.GetFileName(path).StartsWith(".") && !isHidden)
                    {
                        foreach (var file in Directory.EnumerateFileSystemEntries(path))
                            AddNativePaths(file, nativePaths, registrar);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure on one path is logged as a warning and skips only that path and
                // anything below it.
                Log.Warning(e.Message, LogAspect.IO_Import, e.ToString());
            }
        }

        private IDataContext DataContext => _dataContext.Value;
    }
}
