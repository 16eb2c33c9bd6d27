/*
 * Runs an export dialog for case records. When the view appears it loads the saved export choices
 * into bindable properties, and the user can browse for an output folder. On confirmation it
 * checks the folder and then writes the choices back. The filename format, overwrite confirmation
 * and open-folder flag go to the app's export settings, while the output folder is stored through
 * the case's folder paths. UpdateOptions is an empty virtual hook that derived dialogs can use to
 * react when the view appears or Records changes.
 */
using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Settings;
using System.Linq;
using System.Threading.Tasks;
using Autofac;

namespace OblaRo.ViewModels
{
    public class ExportViewModelBase : CaseScopedDialogViewModel
    {
        private Option<FilenameFormat> _selectedFilenameFormat;
        private bool _confirmBeforeOverwrite;
        private bool _openOutputFolder;
        /// <summary>
        /// Records starts as an empty array rather than null, so AreNotebooksSelected can call Any
        /// without a null check.
        /// </summary>
        private IReadOnlyArray<ICaseRecord> _records = ReadOnlyArray<ICaseRecord>.Empty;
        private string _outputFolderPath = string.Empty;

        public ObservableList<Option<FilenameFormat>> FilenameFormats { get; } = new ObservableList<Option<FilenameFormat>>();
        public ShowHelpTopicCommandParameter HelpTopicParameter { get; } = new ShowHelpTopicCommandParameter { Topic = HelpTopic.ExportNotebooks };

        public ExportViewModelBase(ICaseContext caseContext, IViewModelContext viewModelContext) : base(caseContext, viewModelContext)
        {
            DisplayName = "Export";
            
            FilenameFormats.SetItems(ReadOnlyArray.AsReadOnlyArray(new[] {
                Option.Create("Media ID", FilenameFormat.Id, false),
                Option.Create("Media ID and Name", FilenameFormat.IdName, false),
                Option.Create("Name", FilenameFormat.Name, false) }));
        }

        public virtual async Task BrowseForFolder()
        {
            // The folder dialog opens at the current output path, or at the case reports folder
            // when that path is empty or whitespace.
            var outputFolderPath = string.IsNullOrWhiteSpace(OutputFolderPath) ?
                CaseContext.CasePaths.ReportsFolder : OutputFolderPath;

            var dialogResult = await NavigationService.ShowOpenFolderDialog(outputFolderPath, "Choose Export Folder");

            if (dialogResult.Result)
            {
                // If the dialog reports success but returns no path, the start folder is kept, so
                // OutputFolderPath may become the reports folder.
                outputFolderPath = dialogResult.Paths.FirstOrDefault() ?? outputFolderPath;
                OutputFolderPath = outputFolderPath;
            }
        }

        /// <summary>
        /// Called with true from OnViewAppearing and each time Records actually changes; the base
        /// version does nothing.
        /// </summary>
        protected virtual void UpdateOptions(bool resetFormats)
        { }

        protected override async Task<bool> ValidateYesResult()
        {
            // Fails when the file manager reports that the folder is neither valid nor createable,
            // and returns false only after the warning has been shown.
            if (!ViewModelContext.FileManager.IsFolderValidOrCreateable(OutputFolderPath))
            {
                await NavigationService.ShowWarningDialog(
                    "Please use a different output path." + Str.Nl2 +
                    "The exported files can't be saved to the location specified.",
                    "Error");
                return false;
            }
            return true;
        }

        protected override Task OnYesResult()
        {
            // A null selection is saved as IdName.
            var filenameFormat = SelectedFilenameFormat?.Value ?? FilenameFormat.IdName;
            Settings.FilenameFormat = filenameFormat;

            Settings.ConfirmBeforeOverwrite = ConfirmBeforeOverwrite;
            var outputFolderPath = OutputFolderPath;
            // The output folder is stored through the case's folder paths, not in Settings;
            // OnViewAppearing reads it back from CasePaths.ExportsFolder.
            CaseContext.CaseProperties.Settings.FolderPaths.SetFolderPath(CaseFolder.Exports, outputFolderPath, CaseContext, ViewModelContext.FileManager);
            Settings.OpenOutputFolder = OpenOutputFolder;

            return Task.CompletedTask;
        }

        protected override void OnViewAppearing()
        {
            OpenOutputFolder = Settings.OpenOutputFolder;
            ConfirmBeforeOverwrite = Settings.ConfirmBeforeOverwrite;
            OutputFolderPath = CaseContext.CasePaths.ExportsFolder;

            var filenameFormat = Settings.FilenameFormat;
            // Fallback chain: the saved format, then the IdName option, then the first entry. For
            // example, a saved value missing from the list selects "Media ID and Name". The result
            // is null only if the list is empty.
            SelectedFilenameFormat =
                FilenameFormats.FirstOrDefault(f => f.Value == filenameFormat) ??
                FilenameFormats.FirstOrDefault(f => f.Value == FilenameFormat.IdName) ??
                FilenameFormats.FirstOrDefault();
            base.OnViewAppearing();
            // Runs after every property above is filled, so derived overrides see the loaded
            // settings.
            UpdateOptions(true);
        }

        public Option<FilenameFormat> SelectedFilenameFormat
        {
            get => _selectedFilenameFormat;
            set => Notifier.SetProperty(ref _selectedFilenameFormat, value);
        }

        /// <summary>
        /// Read on every access, so values written in OnYesResult go straight into
        /// AppSettings.Export.
        /// </summary>
        public ExportSettings Settings => AppSettings.Export;

        /// <summary>
        /// True when at least one record is a Notebook; false for the empty array.
        /// </summary>
        public bool AreNotebooksSelected => Records.Any(r => r is Notebook);
        public IReadOnlyArray<ICaseRecord> Records
        {
            get => _records;
            set
            {
                // Only a real change to Records refreshes the options and raises the change
                // notifications.
                if (!Notifier.SetProperty(ref _records, value, out _, true)) return;

                UpdateOptions(true);
                OnPropertyChanged();
                OnPropertyChanged(nameof(AreNotebooksSelected));
            }
        }

        public bool ConfirmBeforeOverwrite
        {
            get => _confirmBeforeOverwrite;
            set => Notifier.SetProperty(ref _confirmBeforeOverwrite, value);
        }

        public string OutputFolderPath
        {
            get => _outputFolderPath;
            set => Notifier.SetProperty(ref _outputFolderPath, value);
        }

        public bool OpenOutputFolder
        {
            get => _openOutputFolder;
            set => Notifier.SetProperty(ref _openOutputFolder, value);
        }
    }
}
