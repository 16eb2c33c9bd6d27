/*
 * Builds and runs the file exports for a case. CreateExports turns an ExportFormat and a selection
 * of records into IExport objects, each tied to an output path from ConfirmOutputFilePath. Export
 * then runs those objects one at a time, reporting progress and collecting errors on an
 * IExecutionStatus. ConfirmOutputFilePath keeps every path it returns and any "apply to all"
 * conflict choice for the life of the instance, so later paths in the same batch are checked
 * against earlier ones. Default-named XML script exports first call ConfirmUniqueBarcodes, which
 * may prompt the user and then renumber clashing media IDs in the repository.
 */
using MvvmCross.Exceptions;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using System.Data;

namespace OblaRo.IO.Export
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IExportContext))]
    public class ExportContext : CaseScopedContext, IExportContext
    {
        /// <summary>
        /// Called only inside Export, and only when at least one IImageExport is present.
        /// </summary>
        private readonly Func<IImageWriter> _imageWriterFactory;
        /// <summary>
        /// Starts at the enum's default value. It changes only when a confirmation that offered
        /// "apply to all" comes back with a handling other than Unknown.
        /// </summary>
        private PathConflictHandling _outputFilePathConflictHandling;

        /// <summary>
        /// Every path ConfirmOutputFilePath has returned from this instance. It is passed to the
        /// file manager as disallowed paths, and entries are never removed.
        /// </summary>
        private readonly IndexedList<string> _confirmedOutputFilePaths = new();
        /// <summary>
        /// Starts the context with a fresh, default ExportSettings object.
        /// </summary>
        public ExportContext(ICaseContext caseContext, INavigationService navigationService, IFileManager fileManager, IMediaContext mediaContext, Func<IImageWriter> imageWriter, ITranscriptToolkit transcriptToolkit, IOblaRoContext oblaRoContext)
            : this(new ExportSettings(), caseContext, navigationService, fileManager, mediaContext, imageWriter, transcriptToolkit, oblaRoContext)
        {
        }

        public ExportContext(ExportSettings settings, ICaseContext caseContext, INavigationService navigationService, IFileManager fileManager, IMediaContext mediaContext, Func<IImageWriter> imageWriter, ITranscriptToolkit transcriptToolkit, IOblaRoContext oblaRoContext) : base(caseContext, oblaRoContext)
        {
            _imageWriterFactory = imageWriter;
            Settings = settings;

            FileManager = fileManager;
            NavigationService = navigationService;
            MediaContext = mediaContext;
            TranscriptToolkit = transcriptToolkit;
            // Relative filenames are resolved against this folder. A rooted filename overrides it
            // for that one call in ConfirmOutputFilePath.
            OutputFolderPath = CaseContext.CasePaths.ExportsFolder;
            // Created once per context. It is reachable by every export that receives this
            // context.
            TranscriptRenderer = caseContext.CreateTranscriptLineRenderer();
        }

        protected ITranscriptToolkit TranscriptToolkit { get; }
        /// <summary>
        /// Forwards to the transcript toolkit, so exports can read highlighters through the context
        /// alone.
        /// </summary>
        public IReadOnlyArray<Highlighter> Highlighters => TranscriptToolkit.Highlighters;
        public string OutputFolderPath { get; }

        /// <summary>
        /// Non-null only while Export runs with at least one image export. Export sets it before
        /// the exports run and clears it in its finally block.
        /// </summary>
        public IImageWriter ImageWriter { get; private set; }
        public ITranscriptLineRenderer TranscriptRenderer { get; }
        public IAppSettings AppSettings => OblaRoContext.AppSettings;
        public ExportSettings Settings { get; }
        public IFileManager FileManager { get; }
        public INavigationService NavigationService { get; }
        public IMediaContext MediaContext { get; }

        /// <summary>
        /// These properties pass through to the case and media contexts, so exports given this
        /// context need no other references.
        /// </summary>
        public IRepository Repository => CaseContext.Repository;
        public ICasePaths CasePaths => CaseContext.CasePaths;
        public IMediaProvider MediaProvider => MediaContext.MediaProvider;

        /// <summary>
        /// Picks the folder, asks the file manager to confirm the name, and remembers the result.
        /// Every per-format builder below gets its paths through this method.
        /// </summary>
        public async Task<string> ConfirmOutputFilePath(string filename, bool showApplyToAll)
        {
            var disallowedPaths = _confirmedOutputFilePaths.ReadOnly;
            // Passed on so the file manager can reuse an earlier "apply to all" choice.
            var previousConflictHandling = _outputFilePathConflictHandling;
            var shouldConfirmOverwrite = Settings.ConfirmBeforeOverwrite;
            var folderPath = OutputFolderPath;

            // A rooted name is split so the file manager gets a folder and a bare name. For
            // example, "C:\out\a.txt" becomes folder "C:\out" and name "a.txt". Any other name
            // keeps OutputFolderPath as its folder and is passed through as given.
            if (Path.IsPathRooted(filename))
            {
                folderPath = Path.GetDirectoryName(filename);
                filename = Path.GetFileName(filename);
            }

            // The returned path is the file manager's choice and may differ from the requested
            // name.
            var confirmation = await FileManager.ConfirmOutputFilePath(folderPath, filename, showApplyToAll, shouldConfirmOverwrite, previousConflictHandling, disallowedPaths);
            var outputFilePath = confirmation.Path;

            // The chosen conflict handling is remembered only when the dialog offered "apply to
            // all" and the user picked a handling. Later confirmations then reuse that choice.
            if (showApplyToAll && confirmation.ConflictHandling != PathConflictHandling.Unknown)
                _outputFilePathConflictHandling = confirmation.ConflictHandling;

            // The check keeps each path in the list only once, even when the same path is
            // confirmed more than once.
            if (!disallowedPaths.Contains(outputFilePath))
                _confirmedOutputFilePaths.Add(outputFilePath);

            return outputFilePath;
        }

        /// <summary>
        /// Collects the scenes of the given scripts, their designations, and (if the setting is on)
        /// linked annotations. It groups them by barcode and renumbers every item after the first
        /// in each group of two or more. It returns false only when the user declines the warning;
        /// otherwise it returns true, whether or not anything was renamed.
        /// </summary>
        public async Task<bool> ConfirmUniqueBarcodes(IReadOnlyList<IScriptRecord> records)
        {
            // The first map holds every group to renumber. The second holds only the annotation
            // groups, and only those trigger the warning dialog.
            var conflictsByBarcode = new Dictionary<string, IReadOnlyList<IL3Media>>();
            var treatmentConflictsByBarcode = new Dictionary<string, IReadOnlyList<IL3Media>>();

            // Children must be loaded before the Children collections are read below.
            await Repository.Read(r => r.LoadChildren(records));

            // Each child of a script is cast to ISceneRecord, so a child of any other type throws
            // here.
            var scenes = records.SelectMany(r => r.Children.Cast<ISceneRecord>()).ToReadOnly();
            // Deduplicated by equivalence so a designation attached to several scenes is counted
            // once. Without this it would form a barcode group with itself.
            var designations = scenes.Select(s => s.Attachment as Designation).WhereNotNull().DistinctByEquivalence().ToReadOnly();
            // The designations' own children are loaded for the annotation links gathered below.
            await Repository.Read(r => r.LoadChildren(designations));

            if (Settings.IncludeAnnotationsInScenes)
            {
                // Takes annotations attached directly to scenes, other than designations, and
                // expands each into its SharedAnnotations.
                var annotations = scenes.Select(s=> s.Attachment).OfType<IAnnotationRecord>().Where(a => a is not Designation)
                    .SelectMany(s => s.SharedAnnotations.ReadOnly);

                // Adds the shared annotations of annotations attached to each designation's
                // children. A child with no annotation contributes the empty array.
                var annotationLinks = designations
                   .SelectMany(d => d.Children.SelectMany(c => (c.Attachment as IAnnotationRecord)?.SharedAnnotations.ReadOnly ?? ReadOnlyArray<IAnnotationRecord>.Empty));

                // Groups by barcode with BarcodeComparer and keeps only groups of two or more. For
                // example, three annotations sharing one barcode form a single group of three.
                foreach (var annotationGroup in annotations.Concat(annotationLinks).DistinctByEquivalence().ToReadOnly().GroupBy(t=>t.Barcode, BarcodeComparer.Default).Where(g=>g.Count() > 1))
                {
                    conflictsByBarcode.Add(annotationGroup.Key, annotationGroup.ToReadOnly());
                    treatmentConflictsByBarcode.Add(annotationGroup.Key, annotationGroup.ToReadOnly());
                }
            }

            // A designation group under a barcode already used as a key by an annotation group is
            // merged into that group, so all items sharing the barcode are renumbered together.
            foreach (var designationGroup in designations.GroupBy(t => t.Barcode, BarcodeComparer.Default).Where(g=>g.Count()  > 1))
            {
                // Distinct after Concat drops items that sit in both the annotation group and the
                // designation group.
                if (conflictsByBarcode.TryGetValue(designationGroup.Key, out var existingGroup))
                    conflictsByBarcode[designationGroup.Key] = existingGroup.Concat(designationGroup).Distinct().ToReadOnly();
                else
                    conflictsByBarcode.Add(designationGroup.Key, designationGroup.ToReadOnly());
            }

            // Nothing to reassign

            if (conflictsByBarcode.Count == 0)
                return true;

            // Check if we should avoid this...
            if (treatmentConflictsByBarcode.Count > 0)
            {
                // Only the barcodes of annotation conflicts are listed in the warning.
                // Designation-only conflicts are renumbered without a prompt.
                var treatmentsWithConflictingBarcodes = treatmentConflictsByBarcode.Keys.Distinct(BarcodeComparer.Default).ToReadOnly();
                var warningMessage = "The following media IDs are assigned to multiple items to be exported. To avoid conflicts, all items must be assigned unique media IDs." + Str.Nl2 + treatmentsWithConflictingBarcodes.Join(Str.Nl, 10) + Str.Nl2 +
                    "Do you want continue, and automatically assign unique media IDs to the affected items?";

                var continueResult = MessageBox.WarningWithCancel(warningMessage,
                       "Media ID Conflict", "Continue", buttonOrder: MessageBoxButtonOrder.YesNoCancel);

                // Any answer other than Yes returns false before the repository is opened for
                // writing, so no IDs change.
                if (await NavigationService.ShowMessageDialog(continueResult) != DialogResult.Yes)
                    return false;
            }

            // One read-write session covers all groups. Commit is reached only after every save
            // succeeds, and the session is disposed either way.
            var repo = await Repository.OpenReadWrite();
            try
            {
                int reassigned = 0;
                foreach (var conflictingGroup in conflictsByBarcode)
                {
                    // The first item in each group keeps its barcode. New IDs are numbered above
                    // the highest BarcodeId among the children of that first item's parent.
                    var parent = conflictingGroup.Value[0].Parent;
                    await parent.LoadChildren(repo);
                    // For example, children with BarcodeIds 3, 7 and 5 give 7, so the second and
                    // third items in a group of three get 8 and 9. With no IChildMediaRecord
                    // children, DefaultIfEmpty gives 0 and numbering starts at 1.
                    var barcodeId = parent.Children.OfType<IChildMediaRecord>().Select(r => r.BarcodeId).DefaultIfEmpty(0).Max();
                    foreach (var conflicting in conflictingGroup.Value.Skip(1))
                    {
                        conflicting.BarcodeId = ++barcodeId;
                        await repo.Save(conflicting);
                        reassigned++;
                    }
                }

                await repo.CommitChanges();
            }
            finally
            {
                repo?.Dispose();
            }

            return true;
        }

        /// <summary>
        /// Dispatches on the format, using when-guards that also check the filename and settings.
        /// The first matching case wins. Any format, or any format and guard combination, not
        /// listed gets an empty array rather than an exception.
        /// </summary>
        public async Task<IReadOnlyArray<IExport>> CreateExports(ExportFormat format, IReadOnlyArray<IRecord> records, string outputFilename = null)
        {
            // A null name means file names come from the records and settings, and
            // OutputSingleFile decides between one file and many.
            var isDefaultExport = outputFilename == null;
            // Computed once and used by the guards of the text-script cases below.
            var outputFilenameIsText = FileManager.IsTextPath(outputFilename);

            switch (format)
            {
                case ExportFormat.Activity:
                case ExportFormat.ActivityAsCsv:
                    return await GetActivityExports(records.ToReadOnlyWhereOfType<CaseActivity>(), outputFilename);

                case ExportFormat.Transcripts:
                case ExportFormat.TranscriptsAsText:
                case ExportFormat.TranscriptsAsSanction:
                    return await GetTranscriptExports(records.ToReadOnlyWhereOfType<Deposition>(), format);

                case ExportFormat.ExhibitList:
                case ExportFormat.ExhibitListAsText:
                    // The timestamp has minute resolution, so two exhibit lists created in the
                    // same minute ask for the same name. That is left to ConfirmOutputFilePath's
                    // conflict handling.
                    var safeFileDate = DateTime.Now.ToString("yyyy-MM-dd-HHmm");
                    return new ExhibitListTextExport(await ((IExportContext)this).ConfirmOutputFilePath("Exhibit List-" + safeFileDate + ".txt", false), records.ToReadOnlyWhereOfType<Notebook>(), this).AsReadOnlyArrayOf<IExport>();

                case ExportFormat.Images:
                case ExportFormat.ImagesAsPng:
                    return await GetImageExports(records.ToReadOnlyWhereOfType<IMediaRecord>());

                case ExportFormat.TreatmentsAsPackage:
                case ExportFormat.Treatments:
                    return ReadOnlyArray<IExport>.Empty;

                case ExportFormat.ClipsAsVideo:
                case ExportFormat.Clips:
                    return await GetVideoExports(records.ToReadOnlyWhereOfType<IClipRecord>());

                case ExportFormat.NotebooksAsXml:
                case ExportFormat.NotebooksAsText:
                case ExportFormat.NotebooksAsPackage:
                case ExportFormat.Notebooks:
                    return await GetNotebookExports(format, records.ToReadOnlyWhereOfType<Notebook>(), outputFilename);

                case ExportFormat.AudiovisualsAndDocumentsAsRawFile:
                    return await GetMediaSourceExports(format, records.ToReadOnlyWhereOfType<ICaseRecord>());

                case ExportFormat.DesignationScenesAsVideo:
                case ExportFormat.DesignationScenes:
                    // Only scenes whose attachment is a Designation are exported. Any other record
                    // in the selection is dropped.
                    return await GetVideoExports(records.OfType<ISceneRecord>().Where(s => s.Attachment is Designation).ToReadOnly());

                case ExportFormat.DesignationScenesAsClosedCaptions:
                    return await GetClosedCaptionExports(records.OfType<ISceneRecord>().Where(s => s.Attachment is Designation).ToReadOnly());

                // These guards resolve as follows. A default export uses one file when
                // OutputSingleFile is true, and an explicit name with a text extension always uses
                // one file. A default export with the setting false goes to the per-script case
                // below. An explicit name that is not a text path matches neither and falls to
                // default. The plain DesignationScripts and MediaScripts formats produce output
                // only with a text filename.
                case ExportFormat.DesignationScriptsAsText when (isDefaultExport && Settings.OutputSingleFile == true) || outputFilenameIsText:
                case ExportFormat.MediaScriptsAsText when (isDefaultExport && Settings.OutputSingleFile == true) || outputFilenameIsText:
                case ExportFormat.DesignationScripts when outputFilenameIsText:
                case ExportFormat.MediaScripts when outputFilenameIsText:
                    // The true argument asks for a single file.
                    return await GetScenesTextExports(records.ToReadOnlyWhereOfType<ICaseRecord>(), true, outputFilename);

                case ExportFormat.DesignationScriptsAsText when isDefaultExport && Settings.OutputSingleFile == false:
                case ExportFormat.MediaScriptsAsText when isDefaultExport && Settings.OutputSingleFile == false:
                    return await GetScenesTextExports(records.ToReadOnlyWhereOfType<ICaseRecord>(), false, outputFilename);
                    
                // XML script exports apply only when no filename is given. An explicit filename
                // falls through to the default case and yields nothing.
                case ExportFormat.DesignationScriptsAsXml when isDefaultExport:
                case ExportFormat.MediaScriptsAsXml when isDefaultExport:
                case ExportFormat.TimelineScriptsAsXml when isDefaultExport:
                    var scenesToXmlExport = new List<IExport>(records.Count);
                    var scriptsForXmlExport = records.ToReadOnlyWhereOfType<IScriptRecord>();
                    // Declining the barcode warning aborts the whole creation with
                    // OperationCanceledException, so no XML exports are returned.
                    if (await ((IExportContext)this).ConfirmUniqueBarcodes(scriptsForXmlExport) == false)
                        throw new OperationCanceledException();
                    foreach (IScriptRecord r in scriptsForXmlExport)
                    {
                        // One XML file per script, named by Settings.FilenameFormat. "Apply to
                        // all" is offered when more than one record was selected.
                        var filename = GetOutputFilename(r, ".xml");
                        var path = await  ((IExportContext)this).ConfirmOutputFilePath(filename, records.Count > 1);
                        var export = new ScenesXmlExport(r.AsReadOnlyArrayOf(), path, this);
                        scenesToXmlExport.Add(export);
                    }
                    return scenesToXmlExport.AsReadOnlyArray();

                case ExportFormat.DesignationScriptsAsVideo:
                case ExportFormat.MediaScriptsAsVideo:
                    return await GetVideoExports(records.ToReadOnlyWhereOfType<IScriptRecord>());

                case ExportFormat.DesignationScriptsAsClosedCaptions:
                case ExportFormat.MediaScriptsAsClosedCaptions:
                    return await GetClosedCaptionExports(records.ToReadOnlyWhereOfType<IScriptRecord>());

                // Uses the same scheme as the text cases, but tests the explicit name with
                // IsTextMapPath. These exports are written with a .csv extension.
                case ExportFormat.DesignationScriptsAsTextMap when (isDefaultExport && Settings.OutputSingleFile == true) || FileManager.IsTextMapPath(outputFilename):
                case ExportFormat.MediaScriptsAsTextMap when (isDefaultExport && Settings.OutputSingleFile == true) || FileManager.IsTextMapPath(outputFilename):
                    return await GetScenesTextMapExports(records.ToReadOnlyWhereOfType<ICaseRecord>(), true, outputFilename);

                case ExportFormat.DesignationScriptsAsTextMap when isDefaultExport && Settings.OutputSingleFile == false:
                case ExportFormat.MediaScriptsAsTextMap when isDefaultExport && Settings.OutputSingleFile == false:
                    return await GetScenesTextMapExports(records.ToReadOnlyWhereOfType<ICaseRecord>(), false, outputFilename);

                case ExportFormat.DesignationScriptsAsEdl:
                case ExportFormat.MediaScriptsAsEdl:
                    return ReadOnlyArray<IExport>.Empty;

                default:
                    return ReadOnlyArray<IExport>.Empty;
            }
        }

        /// <summary>
        /// Runs the exports in order on this context. Per-export failures are gathered into
        /// status.Exceptions instead of stopping the run. Only cancellation propagates, either from
        /// the status check or from an export, and the image writer is still released.
        /// </summary>
        public async Task Export(IReadOnlyArray<IExport> exports, IExecutionStatus status)
        {
            // The finally block below always clears ImageWriter. A non-null value here therefore
            // means an earlier Export call on this instance has not finished.
            Guard.IsNull(ImageWriter, nameof(ImageWriter));

            IImageWriter imageWriter = null;
            // The writer is created only when needed. Image exports reach it through the
            // ImageWriter property, not as an argument.
            if (exports.OfType<IImageExport>().Any())
            {
                imageWriter = _imageWriterFactory();
                ImageWriter = imageWriter;
            }

            try
            {
                // The case exports folder is created even when confirmed paths point elsewhere.
                FileManager.EnsureFolder(CaseContext.CasePaths.ExportsFolder);
                Guard.IsNotNull(exports);

                var currentIndex = -1;
                var percentComplete = 0f;
                // Each export's share of the progress bar. For example, 4 exports give 0.25 each.
                // With zero exports the float division gives infinity rather than throwing, and
                // the loop never runs.
                var progressEach = 1f / exports.Count;
                var exportIndex = 0;

                var outputFolderPath = OutputFolderPath;
                // The folder is reported as a result alongside any errors.
                if (outputFolderPath != null)
                    status.Results.Add(new WorkPathResult(outputFolderPath));

                // TryGetNextExport advances currentIndex under the lock, starting from -1 so the
                // first call returns the first export.
                while (TryGetNextExport(ref currentIndex, exports, out var export))
                {
                    // Checked before each export. Cancelling leaves the loop through the outer
                    // finally, so the remaining exports are skipped but the writer is still
                    // disposed.
                    status.ThrowIfCancellationRequested();
                    try
                    {
                        status.Message = export.DisplayName;
                        status.PercentComplete = percentComplete;

                        // Each export is handed status.ToRange(progressEach), sized to its share
                        // of the total.
                        await export.Export(status.ToRange(progressEach));
                    }
                    catch (OperationCanceledException)
                    {
                        // The status message is set before the exception is rethrown, so callers
                        // see why the run stopped.
                        status.Message = "Export cancelled.";
                        throw;
                    }
                    catch (AggregateException e)
                    {
                        // Unwrapped so each inner failure appears as its own entry.
                        status.Exceptions.AddRange(e.InnerExceptions.ToReadOnly());
                    }
                    catch (ExportException e)
                    {
                        status.Exceptions.Add(e);
                    }
                    catch (Exception e)
                    {
                        // Other exceptions are wrapped with the export's display name, so the
                        // summary shows which export failed.
                        status.Exceptions.Add(new ExportException(e.Message + " (while exporting " + export.DisplayName + ")", e));
                    }
                    finally
                    {
                        // Advanced in finally so failed exports still count toward progress. For
                        // example, finishing the third of 4 exports sets 0.75 whether it succeeded
                        // or not.
                        exportIndex++;
                        percentComplete = progressEach * exportIndex;
                        status.PercentComplete = percentComplete;
                    }
                }

                if (status.HasErrors)
                {
                    // ExportException entries contribute their Summary and others their Message,
                    // joined one per line for the log.
                    var exceptionMessage = string.Join(Environment.NewLine, status.Exceptions.Select(e=>(e as ExportException)?.Summary ?? e.Message));
                    status.Message = "Export completed with errors.";
                    // Errors are reported through the status and the log. The method itself
                    // returns normally.
                    status.AreExceptionsHandled = true;
                    Log.Error("Export completed with errors.", LogAspect.IO_Export, exceptionMessage);
                }
                else
                    status.Message = "Export complete.";
            }
            finally
            {
                // Both sides should be the writer created above, or null when no image export ran.
                // The property is cleared before disposal so no export can pick up a disposed
                // writer.
                var isEqual = ImageWriter == imageWriter;
                Guard.IsTrue(isEqual);
                ImageWriter = null;
                if (imageWriter != null)
                    await imageWriter.DisposeAsync();
            }
        }

        /// <summary>
        /// Returns the export after currentIndex and advances the index, under SyncLock. At the end
        /// of the list it returns false and leaves currentIndex unchanged.
        /// </summary>
        public bool TryGetNextExport(ref int currentIndex, IReadOnlyArray<IExport> sources, out IExport source)
        {
            source = null;
            using (var lck = TimedLocker.Lock(SyncLock))
            {
                var putativeIndex = currentIndex + 1;
                // For example, with 3 sources and currentIndex 2 the next index is 3, which
                // exceeds 2, so the method returns false.
                if (sources.Count == 0 || putativeIndex > (sources.Count - 1))
                    return false;

                source = sources[putativeIndex];
                currentIndex = putativeIndex;
            }
            return true;
        }

        #region Individual export manufacturers

        /// <summary>
        /// Cases that test the explicit filename's extension are tried first; after those,
        /// OutputSingleFile decides. The plain Notebooks format produces output only for a text or
        /// XML filename. The package cases ignore the filename argument and name files after the
        /// notebooks.
        /// </summary>
        async Task<IReadOnlyArray<IExport>> GetNotebookExports(ExportFormat format, IReadOnlyArray<ICaseRecord> records, string filename)
        {
            var singleFileOutput = Settings.OutputSingleFile;
            // The first notebook in the selection names the single-file outputs. When there are no
            // notebooks it is null, and the single-file cases do not match.
            var notebooks = records.OfType<Notebook>().FirstOrDefault();
            switch (format)
            {
                case ExportFormat.Notebooks when FileManager.IsTextPath(filename):
                case ExportFormat.NotebooksAsText when FileManager.IsTextPath(filename):
                    var notebooksToText = records.ToReadOnlyWhereOfType<Notebook>();
                    // The whole selection goes into one file at the given name.
                    var textPath = await ((IExportContext)this).ConfirmOutputFilePath(filename, records.Count > 1);
                    return new NotebooksTextExport(notebooksToText, textPath, this).AsReadOnlyArrayOf<IExport>();

                case ExportFormat.Notebooks when FileManager.IsXmlPath(filename):
                case ExportFormat.NotebooksAsXml when FileManager.IsXmlPath(filename):
                    var notebooksToXml = records.ToReadOnlyWhereOfType<Notebook>();
                    var xmlPath = await ((IExportContext)this).ConfirmOutputFilePath(filename, records.Count > 1);
                    return new NotebooksXmlExport(notebooksToXml, xmlPath, this).AsReadOnlyArrayOf<IExport>();

                // One file for all notebooks, named after the first. For example, a first notebook
                // called "Trial Prep" gives "Trial Prep.txt".
                case ExportFormat.NotebooksAsText when singleFileOutput && notebooks != null:
                    var notebooksToSingleText = records.ToReadOnlyWhereOfType<Notebook>();
                    var singleTextPath = await ((IExportContext)this).ConfirmOutputFilePath(notebooks.Name + ".txt", false);
                    return new NotebooksTextExport(notebooksToSingleText, singleTextPath, this).AsReadOnlyArrayOf<IExport>();

                case ExportFormat.NotebooksAsXml when singleFileOutput && notebooks != null:
                    var notebooksToSingleXml = records.ToReadOnlyWhereOfType<Notebook>();
                    var singleXmlPath = await ((IExportContext)this).ConfirmOutputFilePath(notebooks.Name + ".xml", false);
                    return new NotebooksXmlExport(notebooksToSingleXml, singleXmlPath, this).AsReadOnlyArrayOf<IExport>();

                // One file per notebook, named after it. Two notebooks with the same name ask for
                // the same path, and the second is confirmed against the first, which is already
                // recorded.
                case ExportFormat.NotebooksAsText when singleFileOutput == false:
                    var notebooksToTextExport = new List<IExport>(records.Count);
                    foreach (Notebook notebook in records.OfType<Notebook>())
                    {
                        var notebookTextPath = await ((IExportContext)this).ConfirmOutputFilePath(notebook.Name + ".txt", records.Count > 1);
                        var export = new NotebooksTextExport(notebook.AsReadOnlyArrayOf(), notebookTextPath, this);
                        notebooksToTextExport.Add(export);
                    }

                    return notebooksToTextExport.AsReadOnlyArray();

                case ExportFormat.NotebooksAsXml when singleFileOutput == false:
                    var notebooksToXmlExport = new List<IExport>(records.Count);
                    foreach (Notebook notebook in records.OfType<Notebook>())
                    {
                        var notebookXmlPath = await ((IExportContext)this).ConfirmOutputFilePath(notebook.Name + ".xml", records.Count > 1);
                        var export = new NotebooksXmlExport(notebook.AsReadOnlyArrayOf(), notebookXmlPath, this);
                        notebooksToXmlExport.Add(export);
                    }

                    return notebooksToXmlExport.AsReadOnlyArray();

                // Packages use the .ocp extension and the same single-file and per-notebook split
                // as text and XML.
                case ExportFormat.NotebooksAsPackage when singleFileOutput && notebooks != null:
                    var notebooksToSinglePackage = records.ToReadOnlyWhereOfType<Notebook>();
                    var singlePackagePath = await ((IExportContext)this).ConfirmOutputFilePath(notebooks.Name + ".ocp", false);
                    return new PackageExport(notebooksToSinglePackage, singlePackagePath, this).AsReadOnlyArrayOf<IExport>();

                case ExportFormat.NotebooksAsPackage when singleFileOutput == false:
                    var notebooksToPackageExport = new List<IExport>(records.Count);
                    foreach (Notebook notebook in records.OfType<Notebook>())
                    {
                        var packagePath = await ((IExportContext)this).ConfirmOutputFilePath(notebook.Name + ".ocp", records.Count > 1);
                        var export = new PackageExport(notebook.AsReadOnlyArrayOf(), packagePath, this);
                        notebooksToPackageExport.Add(export);
                    }

                    return notebooksToPackageExport.AsReadOnlyArray();

                default:
                    return ReadOnlyArray<IExport>.Empty;
            }
        }

        /// <summary>
        /// Both factories build the same export type. The extension is .csv.
        /// </summary>
        async Task<IReadOnlyArray<IExport>> GetScenesTextMapExports(IReadOnlyArray<ICaseRecord> records, bool singleFileOutput, string filename)
        {
            return await GetScenesExports(records, singleFileOutput, filename, ".csv",
                                          (r, p, c) => new ScenesTextMapExport(r, p, c),
                                          (r, p, c) => new ScenesTextMapExport(r, p, c));
        }
        /// <summary>
        /// Both factories build the same export type. The extension is .txt.
        /// </summary>
        async Task<IReadOnlyArray<IExport>> GetScenesTextExports(IReadOnlyArray<ICaseRecord> records, bool singleFileOutput, string filename)
        {
            return await GetScenesExports(records, singleFileOutput, filename, ".txt",
                                          (r, p, c) => new ScenesTextExport(r, p, c),
                                          (r, p, c) => new ScenesTextExport(r, p, c));
        }
        /// <summary>
        /// Splits the records into scenes and scripts; other record types are ignored. In
        /// single-file mode it returns two exports, one for scripts and one for scenes, both given
        /// the same confirmed path. Otherwise it builds one export per script, plus one per parent
        /// script of the loose scenes.
        /// </summary>
        async Task<IReadOnlyArray<IExport>> GetScenesExports(IReadOnlyArray<ICaseRecord> records, bool singleFileOutput, string filename, string extension, Func<IReadOnlyArray<IScriptRecord>, string, IExportContext, IExport> exportScriptsFactory,
                                                             Func<IReadOnlyArray<ISceneRecord>, string, IExportContext, IExport> exportScenesFactory)
        {
            if (records.Count == 0)
                return ReadOnlyArray<IExport>.Empty;

            var scenes = records.ToReadOnlyWhereOfType<ISceneRecord>();
            var scripts = records.ToReadOnlyWhereOfType<IScriptRecord>();
            if (singleFileOutput)
            {
                // With no explicit name, the file is named after the parent of the first scene, or
                // else the first script. With neither, nothing is exported.
                if (filename is null)
                {
                    var firstScript = scenes.FirstOrDefault()?.Parent ?? scripts.FirstOrDefault();
                    if (firstScript == null)
                        return ReadOnlyArray<IExport>.Empty;

                    filename = GetOutputFilename(firstScript, extension);
                }
                // "Apply to all" is not offered because only one path is confirmed.
                var filepath = await ((IExportContext)this).ConfirmOutputFilePath(filename, false);
                return new IExport[]
                {
                    exportScriptsFactory(scripts, filepath, this),
                    exportScenesFactory(scenes, filepath, this)
                }.AsReadOnlyArray();
            }
            else
            {
                var toExport = new List<IExport>(records.Count);
                // Each script gets its own file, built from a one-element array.
                foreach (IScriptRecord r in records.OfType<IScriptRecord>())
                {
                    var filepath = GetOutputFilename(r, extension);
                    var confirmedFilepath = await ((IExportContext)this).ConfirmOutputFilePath(filepath, records.Count > 1);
                    var export = exportScriptsFactory(new IScriptRecord[] { r }.AsReadOnlyArray(), confirmedFilepath, this);
                    toExport.Add(export);
                }
                // Loose scenes are grouped by their parent script, and each group's file is named
                // after that parent. If a script and some of its scenes are both selected, both
                // ask for the same name, and the later one is confirmed against the earlier path.
                var scriptsGroupedByScene = records.OfType<ISceneRecord>().GroupBy(r => r.Parent);
                foreach (var scriptGroup in scriptsGroupedByScene)
                {
                    var filepath = GetOutputFilename(scriptGroup.Key, extension);
                    var confirmedFilepath = await ((IExportContext)this).ConfirmOutputFilePath(filepath, records.Count > 1);
                    var export = exportScenesFactory(scriptGroup.ToReadOnly(), confirmedFilepath, this);
                    toExport.Add(export);
                }
                return toExport.AsReadOnlyArray();
            }
        }
        /// <summary>
        /// Builds closed-caption exports in Settings.ClosedCaptionFormat through
        /// CreateClosedCaptionExport, which returns null for an empty list. Null results are left
        /// out.
        /// </summary>
        async Task<IReadOnlyArray<IExport>> GetClosedCaptionExports(IReadOnlyArray<ICaseRecord> records)
        {
            if (records.Count == 0)
                return ReadOnlyArray<IExport>.Empty;

            var exports = new List<IExport>(records.Count);
            var scripts = records.ToReadOnlyWhereOfType<IScriptRecord>();
            var scenes = records.ToReadOnlyWhereOfType<ISceneRecord>();
            // With no separation method all loose scenes go in one caption file and each script
            // in its own. Any other method writes one file per scene, with scripts expanded into
            // their scenes.
            if (Settings.VideoSeparationMethod == VideoSeparationMethod.None)
            {
                if (await CreateClosedCaptionExport(scenes, records.Count > 1) is IExport sceneExport)
                    exports.Add(sceneExport);

                foreach (var s in scripts)
                {
                    if (await CreateClosedCaptionExport(new IScriptRecord[] { s }.AsReadOnlyArray(), records.Count > 1) is IExport scriptExport)
                        exports.Add(scriptExport);
                }
            }
            else
            {
                // Children must be loaded before scripts are expanded into their scenes.
                await Repository.Read(r => r.LoadChildren(scripts));
                var scriptScenes = scripts.SelectMany(s => s.Children.ReadOnly).ToReadOnly<ISceneRecord>();
                // Loose scenes come first, then the scenes of each script, and exports follow that
                // order.
                var mediaItems = ReadOnlyArray.Create<IMediaRecord>(scenes, scriptScenes);

                foreach (var mediaItem in mediaItems)
                {
                    if (await CreateClosedCaptionExport(new IMediaRecord[] { mediaItem }.AsReadOnlyArray(), records.Count > 1) is IExport export)
                        exports.Add(export);
                }
            }
            return exports.AsReadOnlyArray();
        }

        /// <summary>
        /// Builds exports that copy each record's source media file. A record whose file cannot be
        /// found is skipped without an error.
        /// </summary>
        async Task<IReadOnlyArray<IExport>> GetMediaSourceExports(ExportFormat format, IReadOnlyArray<ICaseRecord> records)
        {
            if (records.Count == 0)
                return ReadOnlyArray<IExport>.Empty;

            var exports = new List<IExport>(records.Count);

            // Deduplicated by equivalence so the same record selected twice is exported once.
            foreach (var r in records.OfType<IMediaRecordWithFile>().DistinctByEquivalence())
            {
                if (r.TryFindExistingMediaPath(out var mediaFilePath))
                {
                    var extension = Path.GetExtension(mediaFilePath);
                    // The source file's own extension is kept in the name built by
                    // MediaSourceFilenameFormat.
                    var filename = Settings.MediaSourceFilenameFormat.GetFilename(r, extension);
                    var outputPath = await ((IExportContext)this).ConfirmOutputFilePath(filename, records.Count > 1);
                    var export = new MediaSourceFileExport(r, outputPath, this, MediaContext);
                    exports.Add(export);
                }
            }

            return exports.AsReadOnlyArray();
        }

        /// <summary>
        /// Writes all selected activity into one CSV file at the given name, or at the fallback
        /// name below.
        /// </summary>
        async Task<IReadOnlyArray<IExport>> GetActivityExports(IReadOnlyArray<CaseActivity> records, string outputFilename)
        {
            if (records.Count == 0)
                return ReadOnlyArray<IExport>.Empty;

            // A blank name falls back to a timestamped CSV name, for example
            // "OblaRo-CaseActivity-2024-05-01-1430.csv".
            if (String.IsNullOrWhiteSpace(outputFilename))
            {
                var fileDate = DateTime.Now;
                outputFilename = $"OblaRo-CaseActivity-{fileDate:yyyy-MM-dd-HHmm}.csv";
            }

            var outputPath = await ((IExportContext)this).ConfirmOutputFilePath(outputFilename, false);
            return new CaseActivityCsvExport(records, outputPath, this).AsReadOnlyArrayOf<IExport>();
        }

        /// <summary>
        /// One file per deposition. The sanction format builds a TranscriptsSanctionExport with a
        /// .mdb extension; any other transcript format builds a text export with .txt.
        /// </summary>
        async Task<IReadOnlyArray<IExport>> GetTranscriptExports(IReadOnlyArray<Deposition> records, ExportFormat ef)
        {
            if (records.Count == 0)
                return ReadOnlyArray<IExport>.Empty;


            var extension = String.Empty;
            var isSanctionExport = ef == ExportFormat.TranscriptsAsSanction;
            if (isSanctionExport)
                extension = ".mdb";
            else
                extension = ".txt";


            var transcriptExports = new List<IExport>(records.Count);
            // No prefix is applied to transcript names.
            var prefix = (string)null;

            foreach (var r in records)
            {
                var path = GetOutputFilename(r, extension, prefix);
                var finalPath = await ((IExportContext)this).ConfirmOutputFilePath(path, records.Count > 1);
                if (isSanctionExport)
                {
                    var export = new TranscriptsSanctionExport(r, finalPath, this);
                    transcriptExports.Add(export);
                }
                else
                {
                    var export = new TranscriptsTextExport(r.AsReadOnlyArrayOf(), finalPath, this);
                    transcriptExports.Add(export);
                }
            }

            return transcriptExports.AsReadOnlyArray();
        }

        /// <summary>
        /// Uses a fast path when every record is a page of a PDF, the aspect is the original one
        /// and no label is enabled. That path builds a single ParallelizedImageExport over all
        /// pages. Otherwise each record gets its own ImageExport. Both produce .png files.
        /// </summary>
        async Task<IReadOnlyArray<IExport>> GetImageExports(IReadOnlyArray<IMediaRecord> records)
        {
            if (records.Count == 0)
                return ReadOnlyArray<IExport>.Empty;

            // A record that is not a Page, or has no parent, counts as false. So any mixed
            // selection takes the per-record path.
            var isAllPdfExport = records.All(p => (p as Page)?.Parent?.IsPdf ?? false);
            var isOriginalAspect = Settings.ImageWriterSettings.Aspect.IsEmpty;
            var anyLabel = Settings.ImageWriterSettings.Labels.Any(l => l.IsEnabled);

            if (isAllPdfExport && isOriginalAspect && (anyLabel == false))
            {
                var pngExtension = ".png";

                var imagePaths = new List<string>();
                var imageExports = new List<IExport>(records.Count);
                var filenamePrefix = (string)null;
                // The prefix width matches the digit count of the record count. For example, 120
                // records give "D3" and prefixes "001. " to "120. ", while 9 records give "D1" and
                // "1. " to "9. ".
                var prefixFormat = "D" + records.Count.ToString().Length;

                foreach (var r in records)
                {
                    if (Settings.PrefixFilenameWithOrder)
                        filenamePrefix = string.Format("{0:" + prefixFormat + "}. ", imagePaths.Count + 1);

                    var pngPath = GetOutputFilename(r, pngExtension, filenamePrefix);
                    var finalPath = await ((IExportContext)this).ConfirmOutputFilePath(pngPath, records.Count > 1);

                    imagePaths.Add(finalPath);
                }

                // The record and path arrays are index-aligned, so the image for records[i] is
                // written to imagePaths[i].
                var export = new ParallelizedImageExport(records.ToArray(), imagePaths.ToArray(), this, MediaContext);
                imageExports.Add(export);

                return imageExports.AsReadOnlyArray();
            }
            else
            {
                var pngExtension = ".png";
                var imageExports = new List<IExport>(records.Count);
                var prefix = (string)null;
                var prefixFormat = "D" + records.Count.ToString().Length;
                foreach (var r in records)
                {
                    if (Settings.PrefixFilenameWithOrder)
                        prefix = string.Format("{0:" + prefixFormat + "}. ", imageExports.Count + 1);

                    var pngPath = GetOutputFilename(r, pngExtension, prefix);
                    var finalPath = await ((IExportContext)this).ConfirmOutputFilePath(pngPath, records.Count > 1);

                    var export = new ImageExport(r, finalPath, this, MediaContext);
                    imageExports.Add(export);
                }

                return imageExports.AsReadOnlyArray();
            }
        }

        /// <summary>
        /// Each of the three blocks compares VideoSeparationMethod with a different value, so at
        /// most one runs. None puts all clips in one file, all loose scenes in another and each
        /// script in its own. ByAutoAdvanceGroup makes one file per auto-advance group. ByRecord
        /// makes one file per clip or scene.
        /// </summary>
        async Task<IReadOnlyArray<IExport>> GetVideoExports(IReadOnlyArray<IMediaRecord> records)
        {
            if (records.Count == 0)
                return ReadOnlyArray<IExport>.Empty;

            var exports = new List<IExport>(records.Count);

            var clips = records.ToReadOnlyWhereOfType<IClipRecord>();
            var scripts = records.ToReadOnlyWhereOfType<IScriptRecord>();
            var scenes = records.ToReadOnlyWhereOfType<ISceneRecord>();

            if (Settings.VideoSeparationMethod == VideoSeparationMethod.None)
            {
                if (await CreateVideoExport(clips, records.Count > 1) is IExport clipExport)
                    exports.Add(clipExport);

                if (await CreateVideoExport(scenes, records.Count > 1) is IExport sceneExport)
                    exports.Add(sceneExport);

                foreach (var s in scripts)
                {
                    if (await CreateVideoExport(new IScriptRecord[] { s }.AsReadOnlyArray(), records.Count > 1) is IExport scriptExport)
                        exports.Add(scriptExport);
                }
            }
            if (Settings.VideoSeparationMethod == VideoSeparationMethod.ByAutoAdvanceGroup)
            {
                // The read context stays open for the whole loop, because each GetAutoAdvanceGroup
                // call uses it.
                using var readContext = await Repository.OpenRead();
                await readContext.LoadChildren(scripts);
                var scriptScenes = scripts.SelectMany(s => s.Children.ReadOnly).ToReadOnly<ISceneRecord>();
                var totalScenes = scriptScenes.Count;
                // Loose scenes are grouped only when the selected scripts have no scenes. When
                // both exist, the loose scenes are not exported in this mode.
                if (totalScenes > 0)
                {
                    totalScenes = scriptScenes.Count;
                    var currentScene = scriptScenes[0];

                    // The index advances by each group's size, so the next group starts at the
                    // first scene after those counted. For example, 5 scenes in groups of 2 and 3
                    // take i through 0, 2 and 5.
                    for (int i = 0; i < totalScenes;)
                    {
                        var currentAutoAdvanceGroup = await currentScene.GetAutoAdvanceGroup(readContext);
                        // "Apply to all" is always offered here, because a script usually yields
                        // several group files.
                        if (await CreateVideoExport(currentAutoAdvanceGroup.AsReadOnlyArray(), true) is IExport scriptExport)
                            exports.Add(scriptExport);

                        i += currentAutoAdvanceGroup.Count;
                        if (i < totalScenes)
                            currentScene = scriptScenes[i];
                    }
                }
                else if (scenes.Count > 0)
                {
                    totalScenes = scenes.Count;

                    for (int i = 0; i < totalScenes;)
                    {
                        // Each group is cut down to the selected scenes, and i advances by how
                        // many were kept. For example, with A, B and D selected and A's group
                        // being A, B and C, A and B are exported, i moves up by 2, and the next
                        // group starts at D.
                        var currentAutoAdvanceGroup = await scenes[i].GetAutoAdvanceGroup(readContext);
                        List<ISceneRecord> scenesToExport = new();
                        int toSkip = 0;
                        foreach (var sceneInGroup in currentAutoAdvanceGroup)
                        {
                            if (scenes.Contains(sceneInGroup))
                            {
                                scenesToExport.Add(sceneInGroup);
                                toSkip++;
                            }
                        }
                        if (await CreateVideoExport(scenesToExport.ToReadOnly(), true) is IExport scriptExport)
                            exports.Add(scriptExport);

                        i += toSkip;
                    }
                }
            }
            if (Settings.VideoSeparationMethod == VideoSeparationMethod.ByRecord)
            {
                await Repository.Read(r => r.LoadChildren(scripts));
                var scriptScenes = scripts.SelectMany(s => s.Children.ReadOnly).ToReadOnly<ISceneRecord>();
                // Clips come first, then loose scenes, then the scenes of each script. Each
                // becomes its own file.
                var mediaItems = ReadOnlyArray.Create<IMediaRecord>(clips, scenes, scriptScenes);

                foreach (var mediaItem in mediaItems)
                {
                    if (await CreateVideoExport(new IMediaRecord[] { mediaItem }.AsReadOnlyArray(), records.Count > 1) is IExport export)
                        exports.Add(export);
                }
            }

            return exports.AsReadOnlyArray();
        }

        /// <summary>
        /// Returns null for an empty list. It names the file after the first record, with the
        /// encoder's extension, then builds the export type that matches the first record's type.
        /// Scripts must come alone; for scenes and clips, only records of the first record's type
        /// are kept.
        /// </summary>
        async Task<IExport> CreateVideoExport(IReadOnlyArray<IMediaRecord> records, bool isExportingOtherRecords)
        {
            if (records.Count == 0)
                return null;
            var first = records[0];

            // Falls back to defaults from a fresh AudiovisualSettings when the app has no encoder
            // settings. It throws ExportException if even the defaults have none.
            var encoding = OblaRoContext.AppSettings.Audiovisuals.EncoderSettings?.Clone(true);
            if (encoding == null)
            {
                var defaultSettings = new AudiovisualSettings();
                defaultSettings.SetDefaults();
                encoding = defaultSettings.EncoderSettings;
                if (encoding == null)
                    throw new ExportException("No encoding settings found.");
            }

            var extension = encoding.EncodingParameters.Format.ToFileExtension();
            var filename = GetOutputFilename(first, extension);
            var path = await ((IExportContext)this).ConfirmOutputFilePath(filename, isExportingOtherRecords);

            switch (first)
            {
                case IScriptRecord s:
                    // A script must be the only record in the list.
                    Guard.IsCountBetween(1, 1, records, nameof(records));
                    // A script with no children yields no export.
                    return s.ChildCount > 0 ? new ScriptVideoExport(s, path, encoding: encoding, this, MediaContext) : null;

                case ISceneRecord:
                    if (records.ToReadOnlyWhereOfType<ISceneRecord>() is { Count: > 0 } scenes)
                        return new ScenesVideoExport(scenes, path, encoding: encoding, this, MediaContext);
                    return null;

                case IClipRecord:
                    if (records.ToReadOnlyWhereOfType<IClipRecord>() is { Count: > 0 } clips)
                        return new ClipsVideoExport(clips, path, encoding: encoding, this, MediaContext);
                    return null;

                default:
                    throw new ExportException("Video export unsupported for media type: " + first?.MediaType);
            }
        }

        /// <summary>
        /// Like CreateVideoExport, but the format and extension come from
        /// Settings.ClosedCaptionFormat. It supports SAMI, SRT and WebVTT and throws
        /// ExportException for any other format.
        /// </summary>
        public async Task<IExport> CreateClosedCaptionExport(IReadOnlyArray<IMediaRecord> records, bool isExportingOtherRecords)
        {
            if (records.Count == 0)
                return null;
            var first = records[0];

            var extension = Settings.ClosedCaptionFormat.GetExtension();
            var filename = GetOutputFilename(first, extension);
            var path = await ((IExportContext)this).ConfirmOutputFilePath(filename, isExportingOtherRecords);

            switch (first)
            {
                case IScriptRecord s:
                    // A script must be the only record in the list.
                    Guard.IsCountBetween(1, 1, records, nameof(records));
                    switch (Settings.ClosedCaptionFormat)
                    {
                        case ClosedCaptionFormat.SAMI: return new ScriptClosedCaptionSamiExport(s, path, this);
                        case ClosedCaptionFormat.SRT: return new ScriptClosedCaptionSrtExport(s, path, this);
                        case ClosedCaptionFormat.WebVTT: return new ScriptClosedCaptionVttExport(s, path, this);
                        default: throw new ExportException("Unsupported closed caption format: " + Settings.ClosedCaptionFormat.ToString());
                    }

                default:
                    // For any other first record, only the scenes in the list are used. With none,
                    // the result is null.
                    if (records.ToReadOnlyWhereOfType<ISceneRecord>() is { Count: > 0 } scenes)
                    {
                        switch (Settings.ClosedCaptionFormat)
                        {
                            case ClosedCaptionFormat.SAMI: return new ScenesClosedCaptionSamiExport(scenes, path, this);
                            case ClosedCaptionFormat.SRT: return new ScenesClosedCaptionSrtExport(scenes, path, this);
                            case ClosedCaptionFormat.WebVTT: return new ScenesClosedCaptionVttExport(scenes, path, this);
                            default: throw new ExportException("Unsupported closed caption format: " + Settings.ClosedCaptionFormat.ToString());
                        }
                    }
                        
                    return null;
            }
        }

        #endregion

        /// <summary>
        /// All record-based names go through Settings.FilenameFormat. The optional prefix carries
        /// the order number used by image exports.
        /// </summary>
        string GetOutputFilename(IMediaRecord record, string extension, string prefix = null)
        {
            return Settings.FilenameFormat.GetFilename(record, extension, prefix);
        }
    }
}
