/*
 * Holds everything an import object needs for one case, and each created import receives this
 * context. CreateImports turns a format and a set of paths into import objects. Umbrella formats
 * recurse into their specific formats and concatenate the results. Import runs the resulting
 * imports one at a time, splitting the progress bar evenly and recording failures per import.
 * ConfirmId resolves ID collisions before a record is saved. For depositions, a remembered policy
 * in IdConflictHandlingMode can replace the prompt across calls.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Comparers;
using OblaRo.Extensions;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.ViewModels;

namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IImportContext))]
public class ImportContext : CaseScopedContext, IImportContext
{
	public ImportContext(ImportSettings settings, ICaseContext caseContext, INavigationService navigationService, IBatesNumberingService batesService, IDesignationHelper designationHelper,
		IFileManager fileManager, IMediaProvider mediaProvider, ICommandManager commandManager, IOblaRoContext oblaRoContext) : base(caseContext, oblaRoContext)
	{
		Settings = settings;
		FileManager = fileManager;
		DesignationHelper = designationHelper;
		NavigationService = navigationService;
		BatesService = batesService;
		MediaProvider = mediaProvider;
		CommandManager = commandManager;
	}

	/// <summary>
	/// This is read at the start of every deposition ConfirmId, and the value Prompt causes a
	/// dialog. It is overwritten when the user ticks apply-to-all, so later depositions in this
	/// context reuse that choice without asking.
	/// </summary>
	public IdImportStatus IdConflictHandlingMode { get; set; }

	public ImportedMediaRemapping FoundMediaRemapping { get; set; }

	public ImportSettings Settings { get; }

	public IDesignationHelper DesignationHelper { get; }

	public INavigationService NavigationService { get; }

	public IBatesNumberingService BatesService { get; }

	public IFileManager FileManager { get; }

	public IMediaProvider MediaProvider { get; }

	/// <summary>
	/// Repository and CasePaths are looked up through CaseContext on every access.
	/// </summary>
	public IRepository Repository => CaseContext.Repository;
	public ICasePaths CasePaths => CaseContext.CasePaths;
	public IAppSettings AppSettings => OblaRoContext.AppSettings;
	public ICommandManager CommandManager { get; }

	/// <summary>
	/// UpdateExistingRecords false gives CreateNew whatever the backup flag is. True with
	/// CreateBackupWhenUpdating gives UpdateExistingBatchDeferUpdates, and true alone gives
	/// UpdateExisting.
	/// </summary>
	public ImportMode GetImportMode()
	{
		var batchMode = Settings.CreateBackupWhenUpdating;
		var updateMode = Settings.UpdateExistingRecords;

		var mode = ImportMode.CreateNew;

		if(updateMode)
		{
			if(batchMode)
				mode = ImportMode.UpdateExistingBatchDeferUpdates;
			else
				mode = ImportMode.UpdateExisting;
		}

		return mode;
	}

	/// <summary>
	/// Deposition is tested first, so a Deposition that also implements IScriptRecord takes the
	/// deposition path. Any other record is imported under its original ID without a repository
	/// check.
	/// </summary>
	public async Task<IdImportStatus> ConfirmId(IL1Media record) => record switch
	{
		Deposition deposition => await ConfirmId(deposition),
		IScriptRecord script => await ConfirmId(script),
		_ => IdImportStatus.Import_UsingOriginalId
	};

	/// <summary>
	/// Each specific format keeps only the paths that pass its type filter and wraps each one in an
	/// import. Paths that don't match are dropped silently, so an empty or unmatched input gives an
	/// empty array.
	/// </summary>
	public IReadOnlyArray<IImport> CreateImports(ImportFormat format, IReadOnlyArray<string> paths, IParentRecord parent)
	{
		switch(format)
		{
		case ImportFormat.MediaNames:
		case ImportFormat.MediaNamesAsText:
			{
				var imports = paths
					.Where(FileManager.IsTextPath)
					.SelectToArray(p => new NamesTextImport(p, this));
				return imports.AsReadOnlyArray<IImport>();
			}
		case ImportFormat.MediaBatesNumbers:
		case ImportFormat.MediaBatesNumbersAsText:
			{
				var imports = paths
					.Where(FileManager.IsTextPath)
					.SelectToArray(p => new BatesNumbersTextImport(p, this));
				return imports.AsReadOnlyArray<IImport>();
			}
		case ImportFormat.Treatments:
		case ImportFormat.TreatmentsAsXml:
			{
				var imports = paths
					.Where(FileManager.IsXmlPath)
					.SelectToArray(p => new TreatmentXmlImport(p, this));
				return imports.AsReadOnlyArray<IImport>();
			}
		// Combines text, XML and package imports, in that order, for the same paths.
		case ImportFormat.Notebooks:
			{
				var textImports = CreateImports(ImportFormat.NotebooksAsText, paths, parent);
				var xmlImports = CreateImports(ImportFormat.NotebooksAsXml, paths, parent);
				var shareImports = CreateImports(ImportFormat.AnyAsPackage, paths, parent);

				return new CompositeReadOnlyArray<IImport>(textImports, xmlImports, shareImports);
			}
		case ImportFormat.NotebooksAsText:
			{
				var imports = paths
					.Where(FileManager.IsTextPath)
					.SelectToArray(p => new NotebooksTextImport(p, parent as Notebook, this));
				return imports.AsReadOnlyArray<IImport>();
			}
		case ImportFormat.NotebooksAsXml:
			{
				var imports = paths
					.Where(FileManager.IsXmlPath)
					.SelectToArray(p => new NotebooksXmlImport(p, parent as Notebook, this));
				return imports.AsReadOnlyArray<IImport>();
			}
		case ImportFormat.AnyAsPackage:
			{
				var imports = paths
					.Where(FileManager.IsPackagePath)
					.SelectToArray(p => new PackageImport(p, true, true, true, true, parent as Notebook, this));
				return imports.AsReadOnlyArray<IImport>();
			}
		// The composite is ordered XML, text, Sanction, CMS, Word, which is the reverse of the
		// order the parts are built in.
		case ImportFormat.Transcripts:
			{
				var wordImports = CreateImports(ImportFormat.TranscriptsAsWord, paths, parent);
				var cmsImports = CreateImports(ImportFormat.TranscriptsAsCms, paths, parent);
				var sanctionImports = CreateImports(ImportFormat.TranscriptsAsSanction, paths, parent);
				var textImports = CreateImports(ImportFormat.TranscriptsAsText, paths, parent);
				var xmlImports = CreateImports(ImportFormat.TranscriptsAsXml, paths, parent);

				return new CompositeReadOnlyArray<IImport>(xmlImports, textImports, sanctionImports, cmsImports, wordImports);
			}
		case ImportFormat.TranscriptsAsCms:
			{
				// Transcript formats filter on fixed extensions rather than on FileManager's path
				// predicates.
				var imports = paths
					.Where(p => p.HasExtension(".cms"))
					.SelectToArray(p => new TranscriptsCmsImport(p, this));
				return imports.AsReadOnlyArray<IImport>();
			}
		case ImportFormat.TranscriptsAsSanction:
			{
				var imports = paths
					.Where(p => p.HasExtension(".mdb"))
					.SelectToArray(p => new TranscriptsSanctionImport(p, this));
				return imports.AsReadOnlyArray<IImport>();
			}
		case ImportFormat.TranscriptsAsText:
			{
				var imports = paths
					.Where(p => p.HasExtension(".txt"))
					.SelectToArray(p => new TranscriptsTextImport(p, this));
				return imports.AsReadOnlyArray<IImport>();
			}
		case ImportFormat.TranscriptsAsXml:
			{
				var imports = paths
					.Where(p => p.HasExtension(".xml"))
					.SelectToArray(p => new TranscriptsXmlImport(p, this));
				return imports.AsReadOnlyArray<IImport>();
			}
		case ImportFormat.TranscriptsAsWord:
			{
				var imports = paths
					.Where(p => p.HasExtension(".docx"))
					.SelectToArray(p => new TranscriptsWordImport(p, this));
				return imports.AsReadOnlyArray<IImport>();
			}
		case ImportFormat.DesignationScripts:
			{
				var textImports = CreateImports(ImportFormat.DesignationScriptsAsText, paths, parent);
				var xmlImports = CreateImports(ImportFormat.DesignationScriptsAsXml, paths, parent);
				var tableImports = CreateImports(ImportFormat.DesignationScriptsTextMap, paths, parent);

				return new CompositeReadOnlyArray<IImport>(textImports, xmlImports, tableImports);
			}
		case ImportFormat.DesignationScriptsAsText:
			{
				// A script parent is used directly, a scene parent is replaced by its owning
				// script, and anything else gives null. The Notebook is passed separately and is
				// null unless the parent is a Notebook.
				var desScriptsAsTextParent = parent as DesignationScript ?? (parent as DesignationScene)?.Parent;
				var imports = paths
					.Where(FileManager.IsTextPath)
					.SelectToArray(p => new ScenesTextImport<DesignationScript, DesignationScene>(p, desScriptsAsTextParent, parent as Notebook, this));
				return imports.AsReadOnlyArray<IImport>();
			}
		case ImportFormat.DesignationScriptsTextMap:
			{
				var desScriptsAsTextMapParent = parent as DesignationScript ?? (parent as DesignationScene)?.Parent;
				var imports = paths
					.Where(FileManager.IsTextMapPath)
					.SelectToArray(p => new ScenesTextMapImport(p, desScriptsAsTextMapParent, parent as Notebook, this));
				return imports.AsReadOnlyArray<IImport>();
			}
		case ImportFormat.DesignationScriptsAsXml:
			{
				var desScriptsAsXmlParent = parent as DesignationScript ?? (parent as DesignationScene)?.Parent;
				var imports = paths
					.Where(FileManager.IsXmlPath)
					.SelectToArray(p => new ScenesXmlImport<DesignationScript, DesignationScene>(p, desScriptsAsXmlParent, parent as Notebook, this));
				return imports.AsReadOnlyArray<IImport>();
			}
		case ImportFormat.MediaScripts:
			{
				var textImports = CreateImports(ImportFormat.MediaScriptsAsText, paths, parent);
				var xmlImports = CreateImports(ImportFormat.MediaScriptsAsXml, paths, parent);

				return new CompositeReadOnlyArray<IImport>(textImports, xmlImports);
			}
		case ImportFormat.MediaScriptsAsText:
			{
				var mediaScriptsAsTextParent = parent as MediaScript ?? (parent as MediaScene)?.Parent;
				var imports = paths
					.Where(FileManager.IsTextPath)
					.SelectToArray(p => new ScenesTextImport<MediaScript, MediaScene>(p, mediaScriptsAsTextParent, parent as Notebook, this));
				return imports.AsReadOnlyArray<IImport>();
			}
		case ImportFormat.MediaScriptsAsXml:
			{
				var mediaScriptsAsXmlParent = parent as MediaScript ?? (parent as MediaScene)?.Parent;
				var imports = paths
					.Where(FileManager.IsXmlPath)
					.SelectToArray(p => new ScenesXmlImport<MediaScript, MediaScene>(p, mediaScriptsAsXmlParent, parent as Notebook, this));
				return imports.AsReadOnlyArray<IImport>();
			}
		case ImportFormat.TimelineScriptsAsXml:
			{
				var timelineScriptsAsXmlParent = parent as TimelineScript ?? (parent as TimelineScene)?.Parent;
				var imports = paths
					.Where(FileManager.IsXmlPath)
					.SelectToArray(p => new ScenesXmlImport<TimelineScript, TimelineScene>(p, timelineScriptsAsXmlParent, parent as Notebook, this));
				return imports.AsReadOnlyArray<IImport>();
			}
		// Unknown and any value not listed return the shared empty array.
		case ImportFormat.Unknown:
		default: return ReadOnlyArray<IImport>.Empty;
		}
	}

	/// <summary>
	/// Each import is given a progress sub-range of width 1/Count. With 4 imports, progressEach is
	/// 0.25 and the overall percentage steps to 0.25, 0.5, 0.75 and 1. The finally block makes the
	/// step happen whether an import succeeds, fails or is cancelled. With 0 imports the loop never
	/// runs, so the division result is never used.
	/// </summary>
	public async Task Import(IReadOnlyArray<IImport> imports, IExecutionStatus status)
	{
		Guard.IsNotNull(imports, nameof(imports));

		var currentIndex = -1;
		var percentComplete = 0f;
		var progressEach = 1f / imports.Count;
		var importIndex = 0;

		while(TryGetNextImport(ref currentIndex, imports, out var import))
		{
			// This check sits outside the try, so a cancellation between imports propagates to the
			// caller and the final message is never set.
			status.ThrowIfCancellationRequested();

			try
			{
				status.Message = "Importing '" + import.DisplayName + "'...";
				status.PercentComplete = percentComplete;

				await import.Import(status.ToRange(progressEach));
			}
			catch(OperationCanceledException) {	}
			catch(Exception ex)
			{
				// Any other failure is recorded against its import, and the remaining imports
				// still run.
				status.Exceptions.AddImportExceptions(ex, import);
			}
			finally
			{
				importIndex++;
				percentComplete = progressEach * importIndex;
				status.PercentComplete = percentComplete;
			}
		}

		if(status.HasErrors)
			status.Message = "Import completed with errors.";
		else
    		status.Message = "Import complete.";
	}

	/// <summary>
	/// The index is read and advanced under SyncLock. Starting from -1 with 3 sources, it returns
	/// items 0, 1 and 2. At index 2, nextIndex becomes 3, which is greater than 2, so it returns
	/// false with source null.
	/// </summary>
	protected bool TryGetNextImport(ref int currentIndex, IReadOnlyArray<IImport> sources, out IImport source)
	{
		source = null;

		using(TimedLocker.Lock(SyncLock))
		{
			var nextIndex = currentIndex + 1;

			if(sources.Count == 0 || nextIndex > sources.Count - 1)
				return false;

			source = sources[nextIndex];
			currentIndex = nextIndex;
		}

		return true;
	}

	private async Task<IdImportStatus> ConfirmId(IScriptRecord script)
	{
		// In either update mode, scripts keep their original ID without checking the repository.
		if(GetImportMode() != ImportMode.CreateNew)
			return IdImportStatus.Import_UsingOriginalId;

		var originalId = script.Id;
		string availableId;

		using(var repo = await Repository.OpenRead())
		{
			// If the first available ID equals the original, the original is free and no prompt
			// appears.
			availableId = await BarcodeHelper.GetFirstAvailableId(originalId, repo, true);
		}

		if(originalId == availableId)
			return IdImportStatus.Import_UsingOriginalId;

		bool uniqueIdCreated;

		// Shows the edit dialog until the user changes the ID to something IdComparer treats as
		// different from the original, or cancels. Cancelling returns DoNotImport_UserCancelled.
		do
		{
			var label = script.MediaType.GetLabel();
			var prompt = "The ID '" + originalId + "' is already in use." + Str.Nl2 + "Please choose a new ID for the imported " + label.ToLower() + ":";
			var param = new EditRecordsCommandParameter { Title = "Import " + label, Prompt = prompt, Records = script.AsReadOnlyArrayOf<IScriptRecord>() };

			if((await CommandManager.Commands.EditRecords.Execute(param)).IsCancelled)
				return IdImportStatus.DoNotImport_UserCancelled;

			uniqueIdCreated = !IdComparer.Default.Equals(script.Id, originalId);
		}
		while(!uniqueIdCreated);

		return IdImportStatus.Import_UsingUpdatedId;
	}

	private async Task<IdImportStatus> ConfirmId(Deposition deposition)
	{
		// The stored policy applies only when a conflict exists. A free ID forces
		// Import_UsingOriginalId for this call without changing the stored mode.
		var handling = IdConflictHandlingMode;
		var originalId = deposition.Id;
		string availableId;

		using(var repo = await Repository.OpenRead())
		{
			availableId = await BarcodeHelper.GetFirstAvailableId(originalId, repo, true);
		}

		if(originalId == availableId)
			handling = IdImportStatus.Import_UsingOriginalId;

		// A stored Import_UsingUpdatedId assigns the next available ID. Any other stored
		// non-Prompt value is returned as it is, and the ID is left unchanged.
		if(handling != IdImportStatus.Prompt)
		{
			if(handling == IdImportStatus.Import_UsingUpdatedId)
				deposition.Id = availableId;

			return handling;
		}

		var msg = NavigationService.CreateMessageDialog();
		var message = "A transcript with the ID '" + originalId + "' already exists." + Str.Nl2 + "Do you want to continue importing the transcript? It will be assigned the next available ID: '" + availableId + "'.";
		msg.Icon = MessageBoxIcon.Warning;
		msg.ButtonOrder = MessageBoxButtonOrder.YesNoCancel;
		msg.ApplyToAll = false;
		msg.IsApplyToAllVisible = true;
		msg.Configure(message, "ID Conflict", "Continue", "Skip");

		// Every result other than Yes, including Cancel, marks the deposition as not imported.
		if(await msg.ShowDialog() == DialogResult.Yes)
		{
			deposition.Id = availableId;
			handling = IdImportStatus.Import_UsingUpdatedId;
		}
		else
		{
			handling = IdImportStatus.DoNotImport_MatchesExisting;
		}

		// With apply-to-all ticked, the choice becomes the stored mode. Later conflicting
		// depositions then skip this dialog.
		if(msg.ApplyToAll)
			IdConflictHandlingMode = handling;

		return handling;
	}
}
