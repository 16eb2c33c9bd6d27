/*
 * Collects options for importing designation or media scripts into a case, choosing between
 * creating a new list and updating existing records. Setting Format, Paths or ImportParent reruns
 * UpdateOptions, which sets only the title and caption; any other format closes the dialog with No
 * and calls Guard.ThrowUnexpected. The CreateNewList and UpdateExistingRecords setters keep the
 * two flags opposite, and the two mode properties act as a radio pair that sets ImportScriptMode
 * together with the matching flag. On confirm, create-new mode requires a non-blank ID that no
 * existing media uses as a barcode and asks before reusing an existing name. Only the backup and
 * update-existing choices are read from and written to the import settings.
 */
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.ViewModels;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IImportScriptsViewModel))]
public class ImportScriptsViewModel : CaseScopedDialogViewModel, IImportScriptsViewModel
{
	private readonly Lazy<IFileManager> _fileManager;
	private ImportFormat _format = ImportFormat.Unknown;
	private IReadOnlyArray<string> _paths = ReadOnlyArray<string>.Empty;
	private IParentRecord? _importParent = null;

	// case scope
	private ImportScriptMode _importScriptMode = ImportScriptMode.CreateNew;

	// create new
	private string? _newListID = null;
	private string? _originalListID = null;
	private string? _newListName = null;
	private bool _applyToAllExistingIDs;

	// update existing
	private bool _createNewList;
	private bool _backupBeforeUpdating = false;
	/// <summary>
	/// Kept as the negation of _createNewList by the two setters below.
	/// </summary>
	private bool _updateExistingRecords;



	public ImportScriptsViewModel(ICaseContext caseContext, Lazy<IFileManager> fileManager,
		IViewModelContext viewModelContext) : base(caseContext, viewModelContext)
	{
		_fileManager = fileManager;

		DisplayName = "Import";
	}



	public IFileManager FileManager => _fileManager.Value;

	public ImportSettings Settings => OblaRoContext.AppSettings.Import;

	public ImportFormat Format
	{
		get => _format;
		set
		{
			if (!Notifier.SetProperty(ref _format, value))
			{
				return;
			}

			UpdateOptions();
			OnPropertyChanged(nameof(Format));
		}
	}

	public IReadOnlyArray<string> Paths
	{
		get => _paths;
		set
		{
			if (!Notifier.SetProperty(ref _paths, value))
			{
				return;
			}

			UpdateOptions();
			OnPropertyChanged(nameof(Paths));
		}
	}

	public IParentRecord? ImportParent
	{
		get => _importParent;
		set
		{
			if (!Notifier.SetProperty(ref _importParent, value))
			{
				return;
			}

			UpdateOptions();
			OnPropertyChanged(nameof(ImportParent));
		}
	}


	public ImportScriptMode ImportScriptMode
	{
		get => _importScriptMode;
		set
		{
			if (!Notifier.SetProperty(ref _importScriptMode, value))
			{
				return;
			}

			// Both mode properties are computed from ImportScriptMode, so bound controls have to
			// be told to re-read them.
			OnPropertyChanged(nameof(IsImportScriptModeCreateNew));
			OnPropertyChanged(nameof(IsImportScriptModeUpdatingExisting));
			OnPropertyChanged(nameof(ImportScriptMode));
		}
	}

	public bool BackupBeforeUpdating
	{
		get => _backupBeforeUpdating;
		set => Notifier.SetProperty(ref _backupBeforeUpdating, value);
	}

	public string? NewListID
	{
		get => _newListID;
		set => Notifier.SetProperty(ref _newListID, value);
	}

	public string? OriginalListID
	{
		get => _originalListID;
		set => Notifier.SetProperty(ref _originalListID, value);
	}

	public string? NewListName
	{
		get => _newListName;
		set => Notifier.SetProperty(ref _newListName, value);
	}

	public bool ApplyToAllExistingIDs
	{
		get => _applyToAllExistingIDs;
		set => Notifier.SetProperty(ref _applyToAllExistingIDs, value);
	}

	public bool CreateNewList
	{
		get => _createNewList;
		set
		{
			if (!Notifier.SetProperty(ref _createNewList, value))
			{
				return;
			}

			// Setting true from false makes UpdateExistingRecords false, whose setter sets
			// CreateNewList back to true; SetProperty then reports no change, so the loop stops
			// after one round.
			UpdateExistingRecords = !value;
			OnPropertyChanged(nameof(CreateNewList));
		}
	}

	public bool UpdateExistingRecords
	{
		get => _updateExistingRecords;
		set
		{
			if (!Notifier.SetProperty(ref _updateExistingRecords, value))
			{
				return;
			}

			CreateNewList = !value;
			OnPropertyChanged(nameof(UpdateExistingRecords));
		}
	}

	public bool IsImportScriptModeCreateNew
	{
		get => ImportScriptMode == ImportScriptMode.CreateNew;
		// Setting false does nothing; the mode changes only when the other radio property is set
		// true.
		set
		{
			if (value)
			{
				ImportScriptMode = ImportScriptMode.CreateNew;
				CreateNewList = true;
				// Raised even when CreateNewList was already true, so bound controls refresh after
				// the mode switch.
				OnPropertyChanged(nameof(CreateNewList));
			}
		}
	}

	public bool IsImportScriptModeUpdatingExisting
	{
		get => ImportScriptMode == ImportScriptMode.UpdateExisting;
		set
		{
			if (value)
			{
				ImportScriptMode = ImportScriptMode.UpdateExisting;
				UpdateExistingRecords = true;
				OnPropertyChanged(nameof(UpdateExistingRecords));
			}
		}
	}

	public bool IsDesignationScript => Format.IsDesignationScript();
	public bool IsMediaScript => Format.IsMediaScript();

	protected void UpdateOptions()
	{
		YesOkCaption = "Begin Import";

		switch (Format.GetTypeFlag())
		{
			case ImportFormat.DesignationScripts:
			{
				DisplayName = "Import Designations";
				break;
			}
			case ImportFormat.MediaScripts:
			{
				DisplayName = "Import Media Scripts";
				break;
			}

			default:
			{
				DisplayName = "Import";
				TryClose(DialogResult.No).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
				Guard.ThrowUnexpected(nameof(UpdateOptions));
				break;
			}
		}
	}

	protected override async Task<bool> ValidateYesResult()
	{
		// The base checks run first; if they fail, no repository read is opened.
		if (!await base.ValidateYesResult())
		{
			return false;
		}



		// Update-existing mode skips both the ID and the name checks.
		if (ImportScriptMode == ImportScriptMode.CreateNew)
		{
			var repo = CaseContext.Repository;
			using IRepositoryReadContext readContext = await repo.OpenRead();

			// validate ID
			{
				// A null ID becomes empty and surrounding spaces are trimmed, so "  A1 " is
				// checked as "A1" and "   " is rejected as blank.
				string id = NewListID?.Trim() ?? string.Empty;
				if (string.IsNullOrWhiteSpace(id))
				{
					string message = $"You must enter a valid ID that is not empty.";
					IMessageBoxViewModel idDlg = ViewModelContext.NavigationService.CreateMessageDialog();
					idDlg.Configure(message, $"Blank ID", "OK");
					idDlg.ButtonOrder = MessageBoxButtonOrder.YesNoCancel;
					idDlg.Icon = MessageBoxIcon.Warning;
					await idDlg.ShowDialog();
					return false;
				}

				// Looks across every media type for a record whose barcode matches the ID through
				// L1BarcodeFilter; any match means the ID is already in use.
				RecordRange filter = new(
					new RecordFilterList(
						new MediaTypeInFilter(MediaRecord.AllMediaTypes),
						new L1BarcodeFilter(id)));
				var conflicting = await readContext.Select<IL1Media>(filter);
				if (conflicting.Count > 0)
				{
					string message = $"The id '{id}' conflicts with existing media." + Str.Nl2 +
					                 $"Please select a new ID that is not currently in use.";
					IMessageBoxViewModel idDlg = ViewModelContext.NavigationService.CreateMessageDialog();
					idDlg.Configure(message, $"Blank ID", "OK");
					idDlg.ButtonOrder = MessageBoxButtonOrder.YesNoCancel;
					idDlg.Icon = MessageBoxIcon.Warning;
					await idDlg.ShowDialog();
					return false;
				}
			}


			// validate name
			{
				string listName = NewListName?.Trim() ?? string.Empty;
				// The name is optional; a blank name skips the conflict check.
				if (!string.IsNullOrWhiteSpace(listName))
				{
					// The search results are filtered twice, once by name and once by barcode; a
					// record matching both is counted twice, which still only needs the sum to be
					// above zero.
					var media = await readContext.Find(listName, null);

					var mediaWithName = media.Where(c => MediaNameComparer.Default.Equals(c.Name, listName))
						.ToReadOnly();
					var mediaWithBarcode =
						media.Where(c => BarcodeComparer.Default.Equals(c.Barcode, listName)).ToReadOnly();

					if ((mediaWithName.Count + mediaWithBarcode.Count) > 0)
					{
						string message = $"The name '{listName}' conflicts with existing media." + Str.Nl2 +
						                 $"This may cause in unexpected results when retrieving media by ID, Name, or Bates number." +
						                 Str.Nl2 + $"Do you want to continue saving your changes?";
						IMessageBoxViewModel nameDlg = ViewModelContext.NavigationService.CreateMessageDialog();
						nameDlg.Configure(message, $"Conflict", "Yes, Save Changes", "No, Go Back");
						nameDlg.ButtonOrder = MessageBoxButtonOrder.YesNoCancel;
						nameDlg.Icon = MessageBoxIcon.Warning;
						// Only an explicit Yes continues; No or closing the message box keeps the
						// import dialog open.
						if (await nameDlg.ShowDialog() != DialogResult.Yes)
						{
							return false;
						}
					}
				}
			}
		}

		return true;
	}


	protected override void OnViewAppearing()
	{
		base.OnViewAppearing();


		bool updateExisting = Settings.UpdateExistingRecords;
		BackupBeforeUpdating = Settings.CreateBackupWhenUpdating;
		// CreateNewList is set before UpdateExistingRecords; with the setting true, the first
		// assignment already makes UpdateExistingRecords true, so the second finds no change.
		CreateNewList = !updateExisting;
		UpdateExistingRecords = updateExisting;


		UpdateOptions();
	}

	protected override Task OnYesResult()
	{
		// The mode, list ID and list name are not saved; only these two choices carry over to the
		// next import.
		Settings.CreateBackupWhenUpdating = BackupBeforeUpdating;
		Settings.UpdateExistingRecords = UpdateExistingRecords;
		return Task.CompletedTask;
	}
}
