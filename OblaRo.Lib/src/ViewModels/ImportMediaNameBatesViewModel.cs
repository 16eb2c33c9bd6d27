/*
 * Collects the delimiter and Bates-number options for a media name or Bates number import, loading
 * them from the app's import settings when the view appears and saving them back when the user
 * confirms. Setting Format, Paths or ImportParent reruns UpdateOptions, which picks the title and
 * the visible option groups from the format's type flag. Any other format closes the dialog with
 * No and calls Guard.ThrowUnexpected, so Format must be a names or Bates format whenever
 * UpdateOptions runs. Choosing a delimiter option whose Value is null shows the custom delimiter
 * field.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.ViewModels;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IImportMediaNameBatesViewModel))]
public class ImportMediaNameBatesViewModel : DialogViewModelBase, IImportMediaNameBatesViewModel
{
	private readonly Lazy<IFileManager> _fileManager;
	private bool _isDelimiterVisible = false;
	private bool _isCustomDelimiterVisible = false;
	private bool _areBatesNumberOptionsVisible = false;
	private string? _customDelimiter = null;
	private Option<string>? _selectedDelimiter = null;
	private bool _assignBatesToEnd = false;
	private bool _skipExistingBates = false;
	private bool _warnOnDupeBates = false;
	private ImportFormat _format = ImportFormat.Unknown;
	private IReadOnlyArray<string> _paths = ReadOnlyArray<string>.Empty;
	private IParentRecord? _importParent = null;


	public ImportMediaNameBatesViewModel(Lazy<IFileManager> fileManager, IViewModelContext viewModelContext) :
		base(viewModelContext)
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
			// When SetProperty reports no change, the options are not recomputed and no extra
			// notification is raised.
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




	public Option<string>? SelectedDelimiter
	{
		get => _selectedDelimiter;
		set
		{
			if (!Notifier.SetProperty(ref _selectedDelimiter, value))
			{
				return;
			}

			// The custom choice is the option whose Value is null; a null selection is not that
			// option, so it hides the custom field instead of showing it.
			IsCustomDelimiterVisible = value is not null && value.Value is null;
			OnPropertyChanged(nameof(SelectedDelimiter));
		}
	}

	public bool IsDelimiterVisible
	{
		get => _isDelimiterVisible;
		set => Notifier.SetProperty(ref _isDelimiterVisible, value);
	}

	public string? CustomDelimiter
	{
		get => _customDelimiter;
		set => Notifier.SetProperty(ref _customDelimiter, value);
	}

	public bool IsCustomDelimiterVisible
	{
		get => _isCustomDelimiterVisible;
		set => Notifier.SetProperty(ref _isCustomDelimiterVisible, value);
	}

	public bool AreBatesNumberOptionsVisible
	{
		get => _areBatesNumberOptionsVisible;
		set => Notifier.SetProperty(ref _areBatesNumberOptionsVisible, value);
	}

	public bool AssignBatesToEnd
	{
		get => _assignBatesToEnd;
		set => Notifier.SetProperty(ref _assignBatesToEnd, value);
	}

	public bool WarnOnDupeBates
	{
		get => _warnOnDupeBates;
		set => Notifier.SetProperty(ref _warnOnDupeBates, value);
	}

	public bool SkipExistingBates
	{
		get => _skipExistingBates;
		set => Notifier.SetProperty(ref _skipExistingBates, value);
	}

	/// <summary>
	/// Both visibility flags are reset before the switch, so going from Bates numbers to names
	/// hides the Bates options left over from before.
	/// </summary>
	protected void UpdateOptions()
	{
		AreBatesNumberOptionsVisible = false;
		IsDelimiterVisible = false;
		YesOkCaption = "Begin Import";

		switch (Format.GetTypeFlag())
		{
			case ImportFormat.MediaNames:
			{
				DisplayName = "Import Names";
				IsDelimiterVisible = true;
				break;
			}
			case ImportFormat.MediaBatesNumbers:
			{
				DisplayName = "Import Bates Numbers";
				AreBatesNumberOptionsVisible = true;
				IsDelimiterVisible = true;
				break;
			}

			default:
			{
				DisplayName = "Import";
				// The dialog closes with No before Guard.ThrowUnexpected is called, and any fault
				// from closing is logged rather than awaited.
				TryClose(DialogResult.No).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
				Guard.ThrowUnexpected(nameof(UpdateOptions));
				break;
			}
		}
	}


	protected override void OnViewAppearing()
	{
		base.OnViewAppearing();

		CustomDelimiter = Settings.CustomDelimiter;
		// If the stored delimiter matches no option, the first option is selected instead; an
		// empty option list leaves the selection null.
		SelectedDelimiter = Settings.DelimiterOptions.FirstOrDefault(d => d?.Value == Settings.Delimiter) ??
		                    Settings.DelimiterOptions.FirstOrDefault();

		AssignBatesToEnd = Settings.AssignBatesNumbersToEnd;
		SkipExistingBates = Settings.SkipExistingBatesNumbers;
		WarnOnDupeBates = Settings.WarnOnDuplicateBatesNumbers;


		// Runs after the settings are loaded so the title, caption and visible groups match the
		// current Format.
		UpdateOptions();
	}

	protected override Task OnYesResult()
	{
		// A null custom delimiter or no selection keeps the stored value, so closing with nothing
		// chosen never erases a saved delimiter; the custom option's null value is saved as is.
		Settings.CustomDelimiter = CustomDelimiter ?? Settings.CustomDelimiter;
		Settings.Delimiter = SelectedDelimiter is null ? Settings.Delimiter : SelectedDelimiter.Value;
		// The three Bates flags are saved even when Format is names and their options were hidden,
		// so the stored values carry over unchanged.
		Settings.AssignBatesNumbersToEnd = AssignBatesToEnd;
		Settings.SkipExistingBatesNumbers = SkipExistingBates;
		Settings.WarnOnDuplicateBatesNumbers = WarnOnDupeBates;
		return Task.CompletedTask;
	}
}
