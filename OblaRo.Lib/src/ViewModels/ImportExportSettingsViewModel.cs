/*
 * View model for a dialog that offers three choices: case highlighters, case paths and
 * preferences. Each choice has an Include flag that the user sets and a Can flag that the caller
 * sets. The Include setters raise change notices both for themselves and for the computed
 * IsAnyIncluded. The Can flags are plain notified values that nothing here reads. The constructor
 * only sets the prompt text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.ViewModels
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, [typeof(IImportExportSettingsViewModel)])]
    public class ImportExportSettingsViewModel : DialogViewModelBase, IImportExportSettingsViewModel
    {
        private bool _includeCaseHighlighters;
        private bool _canIncludeCaseHighlighters;
        private bool _includeCasePaths;
        private bool _canIncludeCasePaths;
        private bool _includePreferences;
        private bool _canSetPreferences;
        private string _prompt;

        public ImportExportSettingsViewModel(IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            Prompt = "Include";
        }

        #region Properties

        /// <summary>
        /// Lets the dialog tell whether anything at all is selected; each Include setter raises it
        /// because it is computed.
        /// </summary>
        public bool IsAnyIncluded => IncludeCaseHighlighters || IncludeCasePaths || IncludePreferences;

        public bool IncludePreferences
        {
            get => _includePreferences;
            set
            {
                // When SetProperty reports no change, the setter returns early, so setting the
                // same value again raises neither IsAnyIncluded nor the property itself.
                if (!this.Notifier.SetProperty(ref _includePreferences, value, out _, useEqualsComparison: true))
                {
                    return;
                }

                // For example, turning this on while the other two are off flips IsAnyIncluded
                // from false to true.
                OnPropertyChanged(nameof(IsAnyIncluded));
                OnPropertyChanged(nameof(IncludePreferences));
            }
        }

        public bool IncludeCasePaths
        {
            get => _includeCasePaths;
            set
            {
                if (!this.Notifier.SetProperty(ref _includeCasePaths, value, out _, useEqualsComparison: true))
                {
                    return;

                }

                OnPropertyChanged(nameof(IsAnyIncluded));
                OnPropertyChanged(nameof(IncludeCasePaths));
            }
        }

        public bool IncludeCaseHighlighters
        {
            get => _includeCaseHighlighters;
            set
            {
                if (!this.Notifier.SetProperty(ref _includeCaseHighlighters, value, out _, useEqualsComparison: true))
                {
                    return;
                }

                OnPropertyChanged(nameof(IsAnyIncluded));
                OnPropertyChanged(nameof(IncludeCaseHighlighters));
            }
        }

        /// <summary>
        /// Backed by _canSetPreferences; the field name differs from the property.
        /// </summary>
        public bool CanIncludePreferences
        {
            get => _canSetPreferences;
            // Setting a Can flag to false does not clear the matching Include flag or raise
            // IsAnyIncluded, so the two stay independent in this class.
            set => this.Notifier.SetProperty(ref _canSetPreferences, value);
        }

        public bool CanIncludeCasePaths
        {
            get => _canIncludeCasePaths;
            set => this.Notifier.SetProperty(ref _canIncludeCasePaths, value);
        }

        public bool CanIncludeCaseHighlighters
        {
            get => _canIncludeCaseHighlighters;
            set => this.Notifier.SetProperty(ref _canIncludeCaseHighlighters, value);
        }
        public string Prompt
        {
            get => _prompt;
            set => this.Notifier.SetProperty(ref _prompt, value);
        }

        #endregion Properties
    }
}
