/*
 * Builds and runs file exports for a case. CreateExports turns an ExportFormat, a set of records
 * and an optional output filename into IExport objects, and asks FileManager to confirm a unique
 * output path for each one. Export then runs those objects one at a time, reporting progress and
 * collecting errors. Every confirmed path and any "apply to all" conflict choice are kept on the
 * instance, so each later confirmation sees the earlier ones. ImageWriter exists only while Export
 * runs with at least one image export. For XML script exports, ConfirmUniqueBarcodes first
 * renumbers duplicate media IDs in the repository.
 */
using Autofac;

using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Threading.Tasks;
using OblaRo.Settings;
using OblaRo.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using OblaRo.ViewModels.ScriptEditor;

namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IExportContext))]
public class ExportContext : CaseScopedContext, IExportContext
{
	/// <summary>
	/// Invoked once per Export call, and only when that call has at least one IImageExport.
	/// </summary>
	private readonly Func<IImageWriter> _imageWriterFactory;
	/// <summary>
	/// Paths already handed out by this instance. They are passed to the file manager as
	/// disallowed, so no two exports share a file.
	/// </summary>
	private readonly IndexedList<string> _confirmedOutputFilePaths = [];
	/// <summary>
	/// Conflict choice remembered from an "apply to all" answer. Until one is given it holds the
	/// enum's default value.
	/// </summary>
	private PathConflictHandling _outputFilePathConflictHandling;

	public ExportContext(
		ExportSettings settings,
		ICaseContext caseContext,
		INavigationService navigationService,
		IFileManager fileManager,
		IMediaContext mediaContext,
		Func<IImageWriter> imageWriter,
		IDesignationHelper designationHelper,
		IOblaRoContext oblaRoContext) : base(caseContext, oblaRoContext)
	{
		_imageWriterFactory = imageWriter;

		// Created once here and shared by every export built from this context.
		TranscriptRenderer = caseContext.CreateTranscriptLineRenderer();

		Settings = settings;

		FileManager = fileManager;
		NavigationService = navigationService;
		MediaContext = mediaContext;
		DesignationHelper = designationHelper;

		// Every output path is confirmed relative to this case exports folder.
		OutputFolderPath = CaseContext.CasePaths.ExportsFolder;
	}

	protected IDesignationHelper DesignationHelper { get; }

	public string OutputFolderPath { get; }

	/// <summary>
	/// Set only inside Export, and only while image exports are running. It is null at all other
	/// times.
	/// </summary>
	public IImageWriter? ImageWriter { get; private set; }
	public ITranscriptLineRenderer TranscriptRenderer { get; }

	public IAppSettings AppSettings => OblaRoContext.AppSettings;

	public IReadOnlyArray<Highlighter> Highlighters => DesignationHelper.Highlighters;

	public ExportSettings Settings { get; }

	public IFileManager FileManager { get; }

	public INavigationService NavigationService { get; }

	public IMediaContext MediaContext { get; }

	public IRepository Repository => CaseContext.Repository;

	public ICasePaths CasePaths => CaseContext.CasePaths;

	public IMediaProvider MediaProvider => MediaContext.MediaProvider;

	/// <summary>
	/// Gives the file manager the folder, the name, the remembered conflict choice and the taken
	/// paths. It records the path it gets back, so the next call treats that path as taken.
	/// </summary>
	public async Task<string> ConfirmOutputFilePath(string filename, bool showApplyToAll)
	{
		var disallowedPaths = _confirmedOutputFilePaths.ReadOnly;
		var conflictHandling = _outputFilePathConflictHandling;
		var showOverwrite = Settings.ConfirmBeforeOverwrite;

		var r = await FileManager
			.ConfirmOutputFilePath(OutputFolderPath, filename, showApplyToAll, showOverwrite, conflictHandling, disallowedPaths)
			.ConfigureAwait(false);

		var fullPath = r.Path;

		// A choice is kept only when "apply to all" was offered and the user picked something
		// other than Default. Later calls then pass that choice on to the file manager.
		if (showApplyToAll && r.ConflictHandling != PathConflictHandling.Default)
		{
			_outputFilePathConflictHandling = r.ConflictHandling;
		}

		// Every confirmed path is added to the disallowed list, so a later file in this run
		// cannot be given the same path.
		if (!disallowedPaths.Contains(fullPath))
		{
			_confirmedOutputFilePaths.Add(fullPath);
		}

		return fullPath;
	}

	/// <summary>
	/// Returns false only when the user declines the media ID prompt. Otherwise every duplicate
	/// barcode is renumbered and committed, and it returns true.
	/// </summary>
	public async Task<bool> ConfirmUniqueBarcodes(IReadOnlyList<IScriptRecord> records)
	{
		var conflictsByBarcode = new Dictionary<string, IReadOnlyList<IL3Media>>();
		var treatmentConflictsByBarcode = new Dictionary<string, IReadOnlyList<IL3Media>>();

		// Children must be loaded before Children is read on the next line. The designations found
		// through the scenes are loaded the same way afterwards.
		await Repository.Read(r => r.LoadChildren(records)).ConfigureAwait(false);
		var scenes = records.SelectMany(r => r.Children.Cast<ISceneRecord>()).ToReadOnly();
		// Only scenes attached to a Designation contribute, with equivalent designations counted
		// once.
		var designations = scenes.Select(s => s.Attachment as Designation).WhereNotNull().DistinctByEquivalence().ToReadOnly();
		await Repository.Read(r => r.LoadChildren(designations)).ConfigureAwait(false);

		// Annotation conflicts are checked only under this setting. They are also the only entries
		// in treatmentConflictsByBarcode, which decides whether the user is asked.
		if (Settings.IncludeAnnotationsInScenes)
		{
			var fromScenes = scenes
				.Select(s => s.Attachment)
				.OfType<IAnnotationRecord>()
				.Where(a => a is not Designation)
				.SelectMany(s => s.SharedAnnotations.ReadOnly);
			var fromDesignations = designations
				.SelectMany(d => d.Children
					.SelectMany(c => (c.Attachment as IAnnotationRecord)?.SharedAnnotations.ReadOnly
				?? ReadOnlyArray<IAnnotationRecord>.Empty));
			// Groups by barcode using BarcodeComparer and keeps groups larger than one. For
			// example, three annotations with the same barcode form one conflict group of three.
			var sceneAnnotations = fromScenes.Concat(fromDesignations).DistinctByEquivalence().ToReadOnly()
				.GroupBy(t => t.Barcode, BarcodeComparer.Default)
				.Where(g => g.Count() > 1);
			foreach (var conflicts in sceneAnnotations)
			{
				conflictsByBarcode.Add(conflicts.Key, conflicts.ToReadOnly());
				treatmentConflictsByBarcode.Add(conflicts.Key, conflicts.ToReadOnly());
			}
		}

		// A designation group under a barcode already used by an annotation group is merged into
		// that group, so all items sharing the barcode are renumbered together.
		foreach (var conflicts in designations.GroupBy(t => t.Barcode, BarcodeComparer.Default).Where(g => g.Count() > 1))
		{
			conflictsByBarcode[conflicts.Key] = conflictsByBarcode.TryGetValue(conflicts.Key, out var existing)
				? existing.Concat(conflicts).Distinct().ToReadOnly()
				: conflicts.ToReadOnly();
		}

		// Nothing shares a barcode, so the repository is never opened for writing.
		if (conflictsByBarcode.Count == 0)
		{
			return true;
		}

		// The prompt appears only for annotation conflicts. When only designations conflict,
		// renumbering goes ahead without asking. Declining returns before anything is saved.
		if (treatmentConflictsByBarcode.Count > 0)
		{
			var barcodes = treatmentConflictsByBarcode.Keys.Distinct(BarcodeComparer.Default).ToReadOnly();
			var message = "The following media IDs are assigned to multiple items to be exported. " +
				"To avoid conflicts, all items must be assigned unique media IDs." +
				Str.Nl2 + barcodes.Join(Str.Nl) + Str.Nl2 +
				"Do you want continue, and automatically assign unique media IDs to the affected items?";
			var mboxConfig = MessageBox.WarningWithCancel(message, HeaderText: "Media ID Conflict", YesText: "Continue");
			if (await NavigationService.ShowMessageDialog(mboxConfig) != DialogResult.Yes)
			{
				return false;
			}
		}

		// All renumbering happens in one read-write session, committed once after every save. An
		// exception skips the commit, and the finally block disposes the session either way.
		var repo = await Repository.OpenReadWrite();
		try
		{
			int reassigned = 0;
			foreach (var conflicts in conflictsByBarcode)
			{
				// The first record in a group is taken to have a parent, and that parent's
				// children set the numbering base.
				var parent = conflicts.Value[0].Parent!;
				await parent.LoadChildren(repo);
				// Highest BarcodeId among the parent's child media, or 0 if it has none.
				int barcodeId = parent.Children.OfType<IChildMediaRecord>().Select(r => r.BarcodeId).DefaultIfEmpty(0).Max();

				// The first record keeps its ID and the rest get new ones above the current
				// maximum. For example, with a maximum of 4 and a group of three, the second gets
				// 5 and the third 6.
				foreach (var record in conflicts.Value.Skip(1))
				{
					record.BarcodeId = ++barcodeId;
					await repo.Save(record);
					++reassigned;
				}
			}

			await repo.CommitChanges();
			return true;
		} finally
		{
			repo?.Dispose();
		}
	}

	/// <summary>
	/// With no filename, output goes to a folder. When FileManager accepts the filename as a text
	/// path, output goes to that single file.
	/// </summary>
	public async Task<IReadOnlyArray<IExport>> CreateExports(
		ExportFormat format, IReadOnlyArray<ICaseRecord> records, string? outputFilename = null)
	{
		bool hasOutputToDirectory = outputFilename is null;
		bool outputToSingleFilePath = FileManager.IsTextPath(outputFilename);

		switch (format)
		{
			case ExportFormat.Transcripts:
			case ExportFormat.TranscriptsAsText:
				{
					var transcripts = records.ToReadOnlyWhereOfType<Deposition>();
					return await GetTranscriptExports(transcripts).ConfigureAwait(false);
				}
			case ExportFormat.ExhibitList:
			case ExportFormat.ExhibitListAsText:
				{
					var notebooks = records.ToReadOnlyWhereOfType<Notebook>();
					return new ExhibitListTextExport(
						await ConfirmOutputFilePath("Exhibit List.txt", false).ConfigureAwait(false),
						notebooks, this).AsReadOnlyArrayOf<ExhibitListTextExport>();
				}
			case ExportFormat.Images:
			case ExportFormat.ImagesAsPng:
				{
					var media = records.ToReadOnlyWhereOfType<IMediaRecord>();
					return await GetImageExports(media).ConfigureAwait(false);
				}
			// Treatment formats produce no exports.
			case ExportFormat.Treatments:
			case ExportFormat.TreatmentsAsPackage:
				return ReadOnlyArray<IExport>.Empty;
			case ExportFormat.Clips:
			case ExportFormat.ClipsAsVideo:
				{
					var clips = records.ToReadOnlyWhereOfType<IClipRecord>();
					return await GetVideoExports(clips).ConfigureAwait(false);
				}
			case ExportFormat.Notebooks:
			case ExportFormat.NotebooksAsText:
			case ExportFormat.NotebooksAsXml:
			case ExportFormat.NotebooksAsPackage:
				{
					return await GetNotebookExports(format, records, outputFilename).ConfigureAwait(false);
				}
			case ExportFormat.DesignationScenes:
			case ExportFormat.DesignationScenesAsVideo:
				{
					var scenes = records.OfType<ISceneRecord>().Where(s => s.Attachment is Designation).ToReadOnly();
					return await GetVideoExports(scenes).ConfigureAwait(false);
				}
			case ExportFormat.DesignationScenesAsClosedCaptions:
				{
					var scenes = records.OfType<ISceneRecord>().Where(s => s.Attachment is Designation).ToReadOnly();
					return await GetClosedCaptionExports(scenes).ConfigureAwait(false);
				}
			// Case order matters: single-file script cases are tried before per-script ones. For
			// example, DesignationScriptsAsText with no filename makes one file when
			// OutputSingleFile is on, and one file per script when it is off. Plain
			// DesignationScripts or MediaScripts without a text path matches no case and ends with
			// an empty result.
			case ExportFormat.DesignationScripts when outputToSingleFilePath:
			case ExportFormat.MediaScripts when outputToSingleFilePath:
			case ExportFormat.DesignationScriptsAsText when (hasOutputToDirectory && Settings.OutputSingleFile) || outputToSingleFilePath:
			case ExportFormat.MediaScriptsAsText when (hasOutputToDirectory && Settings.OutputSingleFile) || outputToSingleFilePath:
				return await GetScenesTextExports(records, true, outputFilename).ConfigureAwait(false);
			case ExportFormat.DesignationScriptsAsText when hasOutputToDirectory:
			case ExportFormat.MediaScriptsAsText when hasOutputToDirectory:
				return await GetScenesTextExports(records, false, outputFilename).ConfigureAwait(false);
			// XML script export matches only when no filename is given. With a filename it falls
			// through to the empty result.
			case ExportFormat.DesignationScriptsAsXml when hasOutputToDirectory:
			case ExportFormat.MediaScriptsAsXml when hasOutputToDirectory:
				{
					var toExport = new List<IExport>(records.Count);
					var scripts = records.OfType<IScriptRecord>().ToReadOnly();

					// If the user declines media ID renumbering, the whole export is cancelled.
					if (!await ConfirmUniqueBarcodes(scripts))
					{
						throw new OperationCanceledException();
					}

					foreach (var r in scripts)
					{
						string filename = GetOutputFilename(r, ".xml");
						// "Apply to all" is offered only when more than one record is being
						// exported.
						string fullPath = await ConfirmOutputFilePath(filename, records.Count > 1);
						var export = new ScenesXmlExport(r.AsReadOnlyArrayOf(), fullPath, this);
						toExport.Add(export);
					}
					return toExport.AsReadOnlyArray();
				}
			case ExportFormat.DesignationScriptsAsVideo:
			case ExportFormat.MediaScriptsAsVideo:
				{
					var scripts = records.ToReadOnlyWhereOfType<IScriptRecord>();
					return await GetVideoExports(scripts).ConfigureAwait(false);
				}
			case ExportFormat.DesignationScriptsAsClosedCaptions:
			case ExportFormat.MediaScriptsAsClosedCaptions:
				{
					var scripts = records.ToReadOnlyWhereOfType<IScriptRecord>();
					return await GetClosedCaptionExports(scripts).ConfigureAwait(false);
				}
			// A single text-map file is written when folder output has OutputSingleFile on, or
			// when the filename is a text-map path. Otherwise, for folder output, the next cases
			// write one file per script.
			case ExportFormat.DesignationScriptsAsTextMap when (hasOutputToDirectory && Settings.OutputSingleFile) || FileManager.IsTextMapPath(outputFilename):
			case ExportFormat.MediaScriptsAsTextMap when (hasOutputToDirectory && Settings.OutputSingleFile) || FileManager.IsTextMapPath(outputFilename):
				return await GetScenesTextMapExports(records, true, outputFilename).ConfigureAwait(false);
			case ExportFormat.DesignationScriptsAsTextMap when hasOutputToDirectory:
			case ExportFormat.MediaScriptsAsTextMap when hasOutputToDirectory:
				return await GetScenesTextMapExports(records, false, outputFilename).ConfigureAwait(false);
			// EDL formats produce no exports.
			case ExportFormat.DesignationScriptsAsEdl:
			case ExportFormat.MediaScriptsAsEdl:
				return ReadOnlyArray<IExport>.Empty;
			default:
				break;
		}

		return ReadOnlyArray<IExport>.Empty;
	}

	public async Task Export(IReadOnlyArray<IExport> exports, IExecutionStatus status)
	{
		// ImageWriter must be unset on entry. The image writer is created only if some export
		// needs it.
		Guard.IsNull(ImageWriter, nameof(ImageWriter));
		IImageWriter? iw = null;
		if (exports.OfType<IImageExport>().Any())
		{
			iw = _imageWriterFactory();
			ImageWriter = iw;
		}

		try
		{
			Guard.IsNotNull(exports, nameof(exports));
			int currentIndex = -1;
			float percentComplete = 0f;
			// Each export gets an equal share of progress. For example, with 4 exports each gets
			// 0.25, and after the third the bar stands at 0.75.
			float progressEach = 1f / exports.Count;
			int exportIndex = 0;
			var outputFolder = OutputFolderPath;
			if (outputFolder != null)
			{
				// The output folder is reported as a result before any export runs.
				status.Results.Add(new WorkPathResult(outputFolder));
			}

			// The index starts at -1, so the first call returns element 0.
			while (TryGetNextExport(ref currentIndex, exports, out var export))
			{
				// Cancellation is checked before each export starts.
				status.ThrowIfCancellationRequested();
				try
				{
					status.Message = export.DisplayName;
					status.PercentComplete = percentComplete;
					await export.Export(status.ToRange(progressEach));
				}
				catch (OperationCanceledException)
				{
					status.Message = "Export cancelled.";
					throw;
				}
				catch (AggregateException ex)
				{
					// The inner exceptions are recorded one by one, not as one aggregate.
					status.Exceptions.AddRange(ex.InnerExceptions.ToReadOnly());
				}
				catch (ExportException ex)
				{
					status.Exceptions.Add(ex);
				}
				catch (Exception ex)
				{
					// Unexpected exceptions are wrapped in ExportException with the export's
					// display name, so the message says which item failed.
					status.Exceptions.Add(new ExportException(ex.Message + " (while exporting " + export.DisplayName + ")", ex));
				}
				finally
				{
					exportIndex++;
					percentComplete = progressEach * exportIndex;
					status.PercentComplete = percentComplete;
				}
			}

			// When errors occurred, they are joined into one log entry and marked as handled. The
			// method then returns before "Export complete." is set.
			if (status.HasErrors)
			{
				string details = string.Join(Environment.NewLine,
					status.Exceptions.Select(e => (e as ExportException)?.Summary ?? e.Message));
				status.Message = "Export completed with errors.";
				status.AreExceptionsHandled = true;
				Log.Error("Export completed with errors.", LogAspect.IO_Export, details);
				return;
			}

			status.Message = "Export complete.";
		}
		finally
		{
			// This runs on success, error and cancellation alike. The writer must still be the one
			// created above; it is cleared and then disposed.
			Guard.IsTrue(ImageWriter == iw, "isEqual");
			ImageWriter = null;
			if (iw != null)
			{
				await iw.DisposeAsync();
			}
		}
	}

	/// <summary>
	/// Moves currentIndex forward by one under SyncLock and returns false once it passes the end.
	/// For example, with two sources and an index of -1, calls give index 0, then 1, then false.
	/// </summary>
	public bool TryGetNextExport(ref int currentIndex, IReadOnlyArray<IExport> sources, [NotNullWhen(true)] out IExport? source)
	{
		source = null;
		using (TimedLocker.Lock(SyncLock, false))
		{
			int nextIndex = currentIndex + 1;
			if (sources.Count == 0 || nextIndex > sources.Count - 1)
			{
				return false;
			}

			source = sources[nextIndex];
			currentIndex = nextIndex;
		}

		return true;
	}

	/// <summary>
	/// Case order matters. An explicit text or XML filename wins first. Next comes one combined
	/// file named after the first notebook when OutputSingleFile is on, then one file per notebook
	/// when it is off. Any other combination, including plain Notebooks without a matching
	/// filename, returns an empty result.
	/// </summary>
	private async Task<IReadOnlyArray<IExport>> GetNotebookExports(
		ExportFormat format, IReadOnlyArray<ICaseRecord> records, string? filename)
	{
		var singleFileOutput = Settings.OutputSingleFile;
		var singleNotebook = records.OfType<Notebook>().FirstOrDefault();

		switch (format)
		{
			case ExportFormat.Notebooks when FileManager.IsTextPath(filename):
			case ExportFormat.NotebooksAsText when FileManager.IsTextPath(filename):
				var notebooksToText = records.ToReadOnlyWhereOfType<Notebook>();
				return new NotebooksTextExport(notebooksToText,
					await ConfirmOutputFilePath(filename!, records.Count > 1).ConfigureAwait(false),
						this).AsReadOnlyArrayOf<NotebooksTextExport>();
			case ExportFormat.Notebooks when FileManager.IsXmlPath(filename):
			case ExportFormat.NotebooksAsXml when FileManager.IsXmlPath(filename):
				var notebooksToXml = records.ToReadOnlyWhereOfType<Notebook>();
				return new NotebooksXmlExport(notebooksToXml,
					await ConfirmOutputFilePath(filename!, records.Count > 1).ConfigureAwait(false),
						this).AsReadOnlyArrayOf<NotebooksXmlExport>();
			// Only the first notebook's name is used, but the file holds every notebook in
			// records.
			case ExportFormat.NotebooksAsText when singleFileOutput && singleNotebook != null:
				var notebooksToSingleText = records.ToReadOnlyWhereOfType<Notebook>();
				return new NotebooksTextExport(notebooksToSingleText,
					await ConfirmOutputFilePath(singleNotebook.Name + ".txt", false).ConfigureAwait(false),
						this).AsReadOnlyArrayOf<NotebooksTextExport>();
			case ExportFormat.NotebooksAsXml when singleFileOutput && singleNotebook != null:
				var notebooksToSingleXml = records.ToReadOnlyWhereOfType<Notebook>();
				return new NotebooksXmlExport(notebooksToSingleXml,
					await ConfirmOutputFilePath(singleNotebook.Name + ".xml", false).ConfigureAwait(false),
						this).AsReadOnlyArrayOf<NotebooksXmlExport>();
			case ExportFormat.NotebooksAsText when !singleFileOutput:
				var notebooksToTextExport = new List<IExport>(records.Count);
				foreach (var r in records.OfType<Notebook>())
				{
					string fullPath = await ConfirmOutputFilePath(r.Name + ".txt",
						records.Count > 1).ConfigureAwait(false);
					var export = new NotebooksTextExport(r.AsReadOnlyArrayOf<Notebook>(), fullPath, this);
					notebooksToTextExport.Add(export);
				}
				return notebooksToTextExport.AsReadOnlyArray();
			case ExportFormat.NotebooksAsXml when !singleFileOutput:
				var notebooksToXmlExport = new List<IExport>(records.Count);
				foreach (var r in records.OfType<Notebook>())
				{
					string fullPath = await ConfirmOutputFilePath(r.Name + ".xml",
						records.Count > 1).ConfigureAwait(false);
					var export = new NotebooksXmlExport(r.AsReadOnlyArrayOf<Notebook>(), fullPath, this);
					notebooksToXmlExport.Add(export);
				}
				return notebooksToXmlExport.AsReadOnlyArray();
			// A package export uses the .ocp extension.
			case ExportFormat.NotebooksAsPackage when singleFileOutput && singleNotebook != null:
				var notebooksToSinglePackage = records.ToReadOnlyWhereOfType<Notebook>();
				return new PackageExport(notebooksToSinglePackage,
					await ConfirmOutputFilePath(singleNotebook.Name + ".ocp", false).ConfigureAwait(false),
						this).AsReadOnlyArrayOf<PackageExport>();
			case ExportFormat.NotebooksAsPackage when !singleFileOutput:
				var notebooksToPackageExport = new List<IExport>(records.Count);
				foreach (var r in records.OfType<Notebook>())
				{
					string fullPath = await ConfirmOutputFilePath(r.Name + ".ocp", records.Count > 1).ConfigureAwait(false);
					var export = new PackageExport(r.AsReadOnlyArrayOf<Notebook>(), fullPath, this);
					notebooksToPackageExport.Add(export);
				}
				return notebooksToPackageExport.AsReadOnlyArray();
			default:
				break;
		}

		return ReadOnlyArray<IExport>.Empty;
	}

	/// <summary>
	/// Writes .csv files, using the same export type for whole scripts and for loose scenes.
	/// </summary>
	private Task<IReadOnlyArray<IExport>> GetScenesTextMapExports(
		IReadOnlyArray<ICaseRecord> records, bool singleFileOutput, string? filename) =>
		GetScenesExports(records, singleFileOutput, filename, ".csv",
			(r, p, c) => new ScenesTextMapExport(r, p, c), (r, p, c) => new ScenesTextMapExport(r, p, c));

	private Task<IReadOnlyArray<IExport>> GetScenesTextExports(
		IReadOnlyArray<ICaseRecord> records, bool singleFileOutput, string? filename) =>
		GetScenesExports(records, singleFileOutput, filename, ".txt",
			(r, p, c) => new ScenesTextExport(r, p, c), (r, p, c) => new ScenesTextExport(r, p, c));

	/// <summary>
	/// Scripts and loose scenes are exported separately. In single-file mode both exports write to
	/// the same confirmed path. Otherwise each script gets its own file, and so does each group of
	/// scenes from the same parent.
	/// </summary>
	private async Task<IReadOnlyArray<IExport>> GetScenesExports(IReadOnlyArray<ICaseRecord> records,
		bool singleFileOutput, string? filename, string extension,
		Func<IReadOnlyArray<IScriptRecord>, string, IExportContext, IExport> exportScriptsFactory,
		Func<IReadOnlyArray<ISceneRecord>, string, IExportContext, IExport> exportScenesFactory)
	{
		if (records.Count == 0)
		{
			return ReadOnlyArray<IExport>.Empty;
		}

		var scenes = records.ToReadOnlyWhereOfType<ISceneRecord>();
		var scripts = records.ToReadOnlyWhereOfType<IScriptRecord>();

		if (singleFileOutput)
		{
			if (filename == null)
			{
				// With no filename, the name comes from the first scene's parent script, or
				// failing that from the first script.
				var r = scenes.FirstOrDefault()?.Parent ?? scripts.FirstOrDefault();
				if (r is null)
				{
					return ReadOnlyArray<IExport>.Empty;
				}
				filename = GetOutputFilename(r, extension);
			}
			string fullPath = await ConfirmOutputFilePath(filename, false);
			return new IExport[] { exportScriptsFactory(scripts, fullPath, this), exportScenesFactory(scenes, fullPath, this), }.AsReadOnlyArray();
		}

		var toExport = new List<IExport>(records.Count);
		foreach (var r in scripts)
		{
			string filename2 = GetOutputFilename(r, extension);
			string fullPath = await ConfirmOutputFilePath(filename2, records.Count > 1);
			var export = exportScriptsFactory(r.AsReadOnlyArrayOf<IScriptRecord>(), fullPath, this);
			toExport.Add(export);
		}

		// Loose scenes are grouped by parent script, and each group's file is named after that
		// script.
		var scenesByScript = records.OfType<ISceneRecord>().GroupBy(r => r.Parent);
		foreach (var r in scenesByScript)
		{
			string filename2 = GetOutputFilename(r.Key, extension);
			string fullPath = await ConfirmOutputFilePath(filename2, records.Count > 1);
			var export = exportScenesFactory(r.ToReadOnly(), fullPath, this);
			toExport.Add(export);
		}

		return toExport.AsReadOnlyArray();
	}

	/// <summary>
	/// In single-file mode, all loose scenes go into one caption file and each script gets its own.
	/// Otherwise scripts are expanded into their scenes, and every scene gets its own file. Null
	/// results from CreateClosedCaptionExport are skipped.
	/// </summary>
	private async Task<IReadOnlyArray<IExport>> GetClosedCaptionExports(IReadOnlyArray<ICaseRecord> records)
	{
		if (records.Count == 0)
		{
			return ReadOnlyArray<IExport>.Empty;
		}

		var exports = new List<IExport>(records.Count);
		var scripts = records.ToReadOnlyWhereOfType<IScriptRecord>();
		var scenes = records.ToReadOnlyWhereOfType<ISceneRecord>();
		if (Settings.OutputVideoToSingleFile)
		{
			var scenesExport = await CreateClosedCaptionExport(scenes, records.Count > 1);
			if (scenesExport is not null)
			{
				exports.Add(scenesExport);
			}

			foreach (var script in scripts)
			{
				var scriptExport = await CreateClosedCaptionExport(script.AsReadOnlyArrayOf(), records.Count > 1);
				if (scriptExport is not null)
				{
					exports.Add(scriptExport);
				}
			}

			return exports.AsReadOnlyArray();
		}

		// Script children are loaded here before being read as scenes.
		await Repository.Read(r => r.LoadChildren(scripts)).ConfigureAwait(false);
		var scenesInScripts = scripts.SelectMany(s => s.Children.ReadOnly).ToReadOnly<ISceneRecord>();
		// Loose scenes come first, followed by the scenes of each script in order.
		var scenesToExport = ReadOnlyArray.Create(scenes, scenesInScripts);
		foreach (var scene in scenesToExport)
		{
			var export = await CreateClosedCaptionExport(scene.AsReadOnlyArrayOf(), records.Count > 1);
			if (export is not null)
			{
				exports.Add(export);
			}
		}

		return exports.AsReadOnlyArray();
	}

	private async Task<IReadOnlyArray<IExport>> GetTranscriptExports(IReadOnlyArray<Deposition> records)
	{
		if (records.Count == 0)
		{
			return ReadOnlyArray<IExport>.Empty;
		}

		string extension = ".txt";
		List<IExport> transcriptExports = new(records.Count);
		string? prefix = null;

		foreach (var record in records)
		{
			var filename = GetOutputFilename(record, extension, prefix);
			var fullPath = await ConfirmOutputFilePath(filename, records.Count > 1);

			var export = new TranscriptsTextExport(record.AsReadOnlyArrayOf<Deposition>(), fullPath, this);
			transcriptExports.Add(export);
		}

		return transcriptExports.AsReadOnlyArray();
	}

	/// <summary>
	/// A fast path applies when every record is a page of a PDF, the original aspect is kept and no
	/// label is enabled. Then one ParallelizedImageExport handles all pages. Otherwise each record
	/// gets its own ImageExport.
	/// </summary>
	private async Task<IReadOnlyArray<IExport>> GetImageExports(IReadOnlyArray<IMediaRecord> records)
	{
		if (records.Count == 0)
		{
			return ReadOnlyArray<IExport>.Empty;
		}

		bool isPdfPage = records.All(p => p is Page page && (page.Parent?.IsPdf ?? false));
		bool isOriginalAspect = Settings.ImageWriterSettings.Aspect.IsEmpty;
		bool hasLabels = Settings.ImageWriterSettings.Labels.Any(l => l.IsEnabled);

		if (isPdfPage && isOriginalAspect && !hasLabels)
		{
			string extension = ".png";
			var paths = new List<string>();
			var imageExports = new List<IExport>(records.Count);
			string? prefix = null;
			// The order prefix is zero-padded to the number of digits in the record count. For
			// example, 12 records give "D2", so names start "01. ", "02. " and so on.
			string prefixFormat = "D" + records.Count.ToString().Length;

			foreach (var r in records)
			{
				if (Settings.PrefixFilenameWithOrder)
				{
					prefix = string.Format("{0:" + prefixFormat + "}. ", paths.Count + 1);
				}
				var filename = GetOutputFilename(r, extension, prefix);
				var fullPath = await ConfirmOutputFilePath(filename, records.Count > 1);
				paths.Add(fullPath);
			}

			// The record and path arrays line up by index: records[i] is written to paths[i].
			var pagesExport = new ParallelizedImageExport(records.ToArray(), paths.ToArray(), this, MediaContext);
			imageExports.Add(pagesExport);
			return imageExports.AsReadOnlyArray();
		}
		else
		{
			// Here ".png" is passed as the extension, and the "D" width string formats the order
			// prefix. Numbering uses the count of exports built so far plus one.
			string prefixFormat = ".png";
			List<IExport> imageExports = new(records.Count);
			string? prefix = null;
			string extension = "D" + records.Count.ToString().Length;

			foreach (var record in records)
			{
				if (Settings.PrefixFilenameWithOrder)
				{
					prefix = string.Format("{0:" + extension + "}. ", imageExports.Count + 1);
				}
				var filename = GetOutputFilename(record, prefixFormat, prefix);
				var fullPath = await ConfirmOutputFilePath(filename, records.Count > 1);

				var export = new ImageExport(record, fullPath, this, MediaContext);
				imageExports.Add(export);
			}

			return imageExports.AsReadOnlyArray();
		}
	}

	/// <summary>
	/// In single-file mode, clips share one video, loose scenes share another, and each script
	/// becomes its own video. Otherwise every clip, every loose scene and every scene of each
	/// script becomes its own video. Empty sets produce null and are skipped.
	/// </summary>
	private async Task<IReadOnlyArray<IExport>> GetVideoExports(IReadOnlyArray<IMediaRecord> records)
	{
		if (records.Count == 0)
		{
			return ReadOnlyArray<IExport>.Empty;
		}

		var exports = new List<IExport>(records.Count);
		var clips = records.ToReadOnlyWhereOfType<IClipRecord>();
		var scripts = records.ToReadOnlyWhereOfType<IScriptRecord>();
		var scenes = records.ToReadOnlyWhereOfType<ISceneRecord>();
		if (Settings.OutputVideoToSingleFile)
		{
			var scenesExport = await CreateVideoExport(clips, records.Count > 1);
			if (scenesExport is not null)
			{
				exports.Add(scenesExport);
			}

			scenesExport = await CreateVideoExport(scenes, records.Count > 1);
			if (scenesExport is not null)
			{
				exports.Add(scenesExport);
			}

			foreach (var script in scripts)
			{
				var scriptExport = await CreateVideoExport(script.AsReadOnlyArrayOf(), records.Count > 1);
				if (scriptExport is not null)
				{
					exports.Add(scriptExport);
				}
			}

			return exports.AsReadOnlyArray();
		}

		await Repository.Read(r => r.LoadChildren(scripts)).ConfigureAwait(false);
		var scenesInScripts = scripts.SelectMany(s => s.Children.ReadOnly).ToReadOnly<ISceneRecord>();
		var scenesToExport = ReadOnlyArray.Create<IMediaRecord>(clips, scenes, scenesInScripts);
		foreach (var scene in scenesToExport)
		{
			var export = await CreateVideoExport(scene.AsReadOnlyArrayOf(), records.Count > 1);
			if (export is not null)
			{
				exports.Add(export);
			}
		}

		return exports.AsReadOnlyArray();
	}

	/// <summary>
	/// Returns null for an empty array. It also returns null for a script with no children or when
	/// no records of the first record's type are present. In those cases the output path has
	/// already been confirmed and reserved.
	/// </summary>
	private async Task<IExport?> CreateVideoExport(IReadOnlyArray<IMediaRecord> records, bool isExportingOtherRecords)
	{
		if (records.Count == 0)
		{
			return null;
		}

		var first = records[0];
		// The app encoder settings are cloned, falling back to freshly defaulted settings. If
		// neither yields encoder settings, an ExportException is thrown.
		var encoding = OblaRoContext.AppSettings.AudiovisualSettings.EncoderSettings?.Clone(true);
		if (encoding is null)
		{
			var avSettings = new OblaRo.Settings.AudiovisualSettings();
			avSettings.SetDefaults();

			encoding = avSettings.EncoderSettings;
			if (encoding is null)
			{
				throw new ExportException("No encoding settings found.");
			}
		}

		// The file extension follows the encoder's container format.
		string extension = encoding.EncodingParameters.Format.ToFileExtension();
		var filename = GetOutputFilename(first, extension);
		var fullPath = await ConfirmOutputFilePath(filename, isExportingOtherRecords);

		switch (first)
		{
			case IScriptRecord script:
				// A script is exported alone: exactly one record is required.
				Guard.IsCountBetween(1, 1, records, nameof(records));
				return script.ChildCount <= 0 ? null : new ScriptVideoExport(script, fullPath, encoding, this, MediaContext);
			case ISceneRecord:
				// Only records of the first record's type are kept, so in a mixed array only the
				// matching ones are exported.
				var scenes = records.ToReadOnlyWhereOfType<ISceneRecord>();
				return scenes.Count <= 0 ? null : new ScenesVideoExport(scenes, fullPath, encoding, this, MediaContext);
			case IClipRecord:
				var clips = records.ToReadOnlyWhereOfType<IClipRecord>();
				return clips.Count <= 0 ? null : new ClipsVideoExport(clips, fullPath, encoding, this, MediaContext);
			default:
				throw new ExportException("Video export unsupported for media type: " + first?.MediaType);
		}
	}

	/// <summary>
	/// The extension comes from the configured caption format. A script must be the only record.
	/// Any other first record exports just the scene records, or returns null if there are none. A
	/// format outside SAMI, SRT and WebVTT throws ExportException.
	/// </summary>
	public async Task<IExport?> CreateClosedCaptionExport(IReadOnlyArray<IMediaRecord> records, bool isExportingOtherRecords)
	{
		if (records.Count == 0)
		{
			return null;
		}

		var first = records[0];
		string extension = Settings.ClosedCaptionFormat.GetExtension();
		var filename = GetOutputFilename(first, extension);
		var fullPath = await ConfirmOutputFilePath(filename, isExportingOtherRecords);

		switch (first)
		{
			case IScriptRecord script:
				Guard.IsCountBetween(1, 1, records, nameof(records));
				return Settings.ClosedCaptionFormat switch
				{
					ClosedCaptionFormat.SAMI => new ScriptClosedCaptionSamiExport(script, fullPath, this),
					ClosedCaptionFormat.SRT => new ScriptClosedCaptionSrtExport(script, fullPath, this),
					ClosedCaptionFormat.WebVTT => new ScriptClosedCaptionVttExport(script, fullPath, this),
					_ => throw new ExportException("Unsupported closed caption format: " + Settings.ClosedCaptionFormat),
				};
			default:
				var scenes = records.ToReadOnlyWhereOfType<ISceneRecord>();
				if (scenes.Count == 0)
				{
					return null;
				}
				return Settings.ClosedCaptionFormat switch
				{
					ClosedCaptionFormat.SAMI => new ScenesClosedCaptionSamiExport(scenes, fullPath, this),
					ClosedCaptionFormat.SRT => new ScenesClosedCaptionSrtExport(scenes, fullPath, this),
					ClosedCaptionFormat.WebVTT => new ScenesClosedCaptionVttExport(scenes, fullPath, this),
					_ => throw new ExportException("Unsupported closed caption format: " + Settings.ClosedCaptionFormat),
				};
		}
	}

	/// <summary>
	/// Every output name is built from the configured filename format, which receives the record,
	/// the extension and an optional order prefix.
	/// </summary>
	private string GetOutputFilename(IMediaRecord record, string extension, string? prefix = null) =>
		Settings.FilenameFormat.GetFilename(record, extension, prefix);
}
