/*
 * Backs the new-case dialog, where the user enters a case name, picks an existing parent folder
 * and picks a database format. The yes result is accepted only when the name and folder pass
 * validation and no folder of that name already exists under the parent. Path is reset to the
 * default case location whenever the view appears, and the folder browser can replace it. CaseName
 * is sanitized on every assignment and once more before the base yes handling runs.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Services;

namespace OblaRo.ViewModels;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(INewCaseViewModel))]
public class NewCaseViewModel : DialogViewModelBase, INewCaseViewModel {
  #region Initialization

  public NewCaseViewModel(IViewModelContext viewModelContext) : base(viewModelContext) {
    DisplayName = "New Case";

    // SQLite is the only format offered, and it is selected straight away, so
    // SelectedDatabaseFormatItem and DatabaseExtension start out non-null.
    DatabaseFormatItems.Add(new DatabaseFormatItem("SQLite (.sqlite)", ".sqlite"));

    SelectedDatabaseFormatItem = DatabaseFormatItems.First();
  }

  #endregion
  #region Commands

  public async Task BrowseForCaseFolder() {
    // The dialog opens at the current Path. A cancelled dialog leaves Path as it was, and a result
    // with no paths sets Path to null.
    var result = await NavigationService.ShowOpenFolderDialog(Path, "Select Location for Case Folder"); 
    if (!result.Result) {
      return;
    }

    Path = result.Paths.FirstOrDefault();
  }

  #endregion
  #region Dialog Result Handling

  /// <summary>
  /// A failed check shows one warning and rejects the result; the base validation runs only after
  /// every check here passes.
  /// </summary>
  protected override async Task<bool> ValidateYesResult() {
    var errorMessage = string.Empty;

    // Checks run in order and only the first failure is reported, so an empty name is reported
    // even when the folder is also missing.
    if (string.IsNullOrWhiteSpace(CaseName)) {
      errorMessage = "Please enter a name for the new case.";
    } else if (string.IsNullOrWhiteSpace(Path)) {
      errorMessage = "Please choose a location for the new case.";
    } else if (!ViewModelContext.FileManager.IsFolder(Path)) {
      errorMessage = "Please choose an existing location for the new case.";
    } else if (ViewModelContext.FileManager.IsFolder(System.IO.Path.Combine(Path, CaseName))) {
      errorMessage = "This case folder already exists in the specified location.";
    }

    if (!string.IsNullOrEmpty(errorMessage)) {
      await NavigationService.ShowWarningDialog(errorMessage);
      return false;
    }

    return await base.ValidateYesResult();
  }

  protected override Task OnYesResult() {
    CaseName = IO.PathHelper.SanitizeFilename(CaseName, '_');

    return base.OnYesResult();
  }

  #endregion
  #region Properties

  public ObservableList<DatabaseFormatItem> DatabaseFormatItems { get; } = new();

  public bool HasCaseNameAndPath => !string.IsNullOrWhiteSpace(Path) && !string.IsNullOrWhiteSpace(CaseName);

  public string Path {
    get => _path;
    set {
      if (!Notifier.SetProperty(ref _path, value, out _, true, nameof(Path)))
        return;
      OnPropertyChanged(nameof(HasCaseNameAndPath));
      OnPropertyChanged(nameof(Path));
    }
  }

  public string CaseName {
    get => _caseName;
    set {
      // Null is stored as is; any other text passes through SanitizeFilename with '_' as the
      // replacement before it is compared and stored.
      if (value != null) {
        value = IO.PathHelper.SanitizeFilename(value, '_');
      }

      if (!Notifier.SetProperty(ref _caseName, value, out _, true, nameof(CaseName))) {
        return;
      }

      // HasCaseNameAndPath reads both Path and CaseName, so each setter raises it before raising
      // its own name.
      OnPropertyChanged(nameof(HasCaseNameAndPath));
      OnPropertyChanged(nameof(CaseName));
    }
  }

  public string? DatabaseExtension => SelectedDatabaseFormatItem is { } f ? f.Extension : null;

  public DatabaseFormatItem? SelectedDatabaseFormatItem {
    get => _databaseFormatItem;
    set => Notifier.SetProperty(ref _databaseFormatItem, value);
  }

  #endregion
  #region View Event Handling

  protected override void OnViewAppeared() {
    base.OnViewAppeared();
    // This runs on every appearance, so a Path chosen earlier is replaced by the default location.
    Path = ViewModelContext.Paths.DefaultCaseFolderLocation;
  }

  #endregion
  #region Fields

  DatabaseFormatItem? _databaseFormatItem;
  string? _path;
  string? _caseName;

  #endregion

  #region Nested Types

  public class DatabaseFormatItem {
    public DatabaseFormatItem(string name, string extension) {
      Name = name;
      Extension = extension;
    }

    public string Name { get; }
    public string Extension { get; }

    public override string ToString() {
      return Name;
    }
  }

  #endregion
}
