/*
 * Dialog view model for creating reports. When the view appears and the dialog settings are
 * transcript settings, it loads three transcript layout options and selects the one matching the
 * settings' current ReportType. UpdateOptions then sets the dialog title and the visibility of the
 * transcript options from the Settings type, and runs again whenever the records change. On
 * confirmation, the selected layout is written back into the transcript settings before the base
 * class handles the yes result.
 */
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Settings;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.ViewModels.Reporting
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IReportViewModel) })]
    public class ReportViewModel : ReportViewModelBase<ReportTypeSettings>, IReportViewModel
    {
        private Option<TranscriptReportType> _selectedTranscriptReportType;
        private ISystemInfo _systemInfo;
        private bool _areTranscriptOptionsVisible;

        public ReportViewModel(
            ICaseContext caseContext,
            ISystemInfo systemInfo,
            IViewModelContext viewModelContext
        )
            : base(caseContext, viewModelContext)
        {
            _systemInfo = systemInfo;
        }

        public Options<TranscriptReportType> TranscriptReportTypes { get; } = new Options<TranscriptReportType>();

        // Passes through ISystemInfo's font list for the view to bind to.
        public IReadOnlyObservableList<string> FontFamilies => _systemInfo.FontFamilies;

        public bool AreTranscriptOptionsVisible
        {
            get => _areTranscriptOptionsVisible;
            set => Notifier.SetProperty(ref _areTranscriptOptionsVisible, value, nameof(AreTranscriptOptionsVisible));
        }

        public Option<TranscriptReportType> SelectedTranscriptReportType
        {
            get => _selectedTranscriptReportType;
            set
            {
                // When SetProperty returns false, the method stops here, so the selection flags
                // and the notification below change only on an actual change.
                if (!Notifier.SetProperty(ref _selectedTranscriptReportType, value, out _, false, null, nameof(SelectedTranscriptReportType)))
                {
                    return;
                }

                foreach (var option in TranscriptReportTypes)
                {
                    // Keeps each option's IsSelected flag in step with the selection: only an
                    // option whose Value equals the new value stays marked.
                    option.IsSelected = option.Value == value?.Value;
                }

                // The change is announced only after the IsSelected flags are updated.
                OnPropertyChanged(nameof(SelectedTranscriptReportType));
            }
        }

        protected void UpdateOptions()
        {
            // Visibility is reset first, so any settings type other than transcript settings hides
            // the transcript options; a type matching neither case also leaves DisplayName
            // unchanged.
            AreTranscriptOptionsVisible = false;

            switch (Settings)
            {
                case DesignationReportSettings _:
                    DisplayName = "Create Designation List Report";
                    break;
                case TranscriptReportSettings _:
                    DisplayName = "Create Transcript Report";
                    AreTranscriptOptionsVisible = true;
                    break;
            }
        }

        protected override async Task OnYesResult()
        {
            if (DialogSettings is TranscriptReportSettings transcriptSettings)
            {
                // The chosen layout is stored in the settings before the base handles the yes
                // result, so that handling sees the new ReportType.
                transcriptSettings.ReportType = SelectedTranscriptReportType.Value;
            }

            await base.OnYesResult();
        }

        protected override void OnViewAppearing()
        {
            base.OnViewAppearing();

            if (DialogSettings is TranscriptReportSettings transcriptSettings)
            {
                // The options are created unselected; the SelectedTranscriptReportType setter
                // below marks the matching one.
                var reportTypes = new[]
                {
                    Option.Create("Full Page", TranscriptReportType.Standard, false),
                    Option.Create("Condensed - Horizontal", TranscriptReportType.Condensed, false),
                    Option.Create("Condensed - Vertical", TranscriptReportType.CondensedVertical, false)
                };

                // The list is rebuilt each time the view appears, and the selection is then
                // matched by value against the settings' current ReportType.
                TranscriptReportTypes.SetItems(ReadOnlyArray.AsReadOnlyArray(reportTypes), default(CancellationToken));
                SelectedTranscriptReportType = TranscriptReportTypes.FirstOrDefault(r => r.Value == transcriptSettings.ReportType);
            }

            // Runs after the base appearance handling and after the options are loaded, so the
            // title and visibility match the current Settings.
            UpdateOptions();
        }

        protected override async Task OnRecordsChanged()
        {
            await base.OnRecordsChanged();
            // After the base class handles the new records, the title and option visibility are
            // refreshed from Settings.
            UpdateOptions();
        }
    }
}
