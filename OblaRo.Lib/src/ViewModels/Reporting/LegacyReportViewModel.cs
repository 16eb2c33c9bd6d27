/*
 * Drives the dialog for the legacy designation-list and transcript reports. When the view appears,
 * transcript settings fill a fixed list of layout options and preselect the one matching the
 * settings. UpdateOptions then sets the title and whether the transcript options show. On confirm,
 * the chosen layout is written back into the transcript settings before the base class handles the
 * result.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Services;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.ViewModels.Reporting
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ILegacyReportViewModel))]
    public class LegacyReportViewModel : ReportViewModelBase<Settings.ReportTypeSettings>, ILegacyReportViewModel
    {
        private Option<Settings.TranscriptReportType> _selectedTranscriptReportType;
        private ISystemInfo _systemInfo;
        private bool _areTranscriptOptionsVisible;

        public Options<Settings.TranscriptReportType> TranscriptReportTypes { get; } = new Options<Settings.TranscriptReportType>();

        public LegacyReportViewModel(
            ICaseContext caseContext,
            ISystemInfo systemInfo,
            IViewModelContext viewModelContext)
            : base(caseContext, viewModelContext)
        {
            _systemInfo = systemInfo;
            YesCaption = "Create Report";
        }

        /// <summary>
        /// Hides the transcript options first, then shows them only for transcript settings. For
        /// any other settings type, DisplayName keeps whatever value it had. The switch is on
        /// InitialSettings, while the other methods here read DialogSettings.
        /// </summary>
        protected void UpdateOptions()
        {
            AreTranscriptOptionsVisible = false;
            switch (InitialSettings)
            {
                case Settings.LegacyDesignationReportSettings _:
                    DisplayName = "Create Designation List Report";
                    break;
                case Settings.LegacyTranscriptReportSettings _:
                    DisplayName = "Create Transcript Report";
                    AreTranscriptOptionsVisible = true;
                    break;
            }
        }

        /// <summary>
        /// The chosen layout must be stored in the settings before base.OnYesResult runs, so the
        /// settings hold the user's pick when the base class handles them.
        /// </summary>
        protected override async Task OnYesResult()
        {
            if(DialogSettings is Settings.LegacyTranscriptReportSettings transcript)
            {
                transcript.ReportType = SelectedTranscriptReportType.Value;
            }
            await base.OnYesResult();
        }

        /// <summary>
        /// The base class runs first, then the option list is rebuilt on each appearance. If no
        /// option matches the stored report type, FirstOrDefault returns null and no option is
        /// selected.
        /// </summary>
        protected override void OnViewAppearing()
        {
            base.OnViewAppearing();
            var settings = DialogSettings;
            if (settings is Settings.LegacyTranscriptReportSettings transcript)
            {
                TranscriptReportTypes.SetItems(new[]
                {
                    Option.Create("Full Page", Settings.TranscriptReportType.Standard),
                    Option.Create( "Condensed - Horizontal", Settings.TranscriptReportType.Condensed),
                    Option.Create("Condensed - Vertical", Settings.TranscriptReportType.CondensedVertical),
                }.AsReadOnlyArray());
                SelectedTranscriptReportType = TranscriptReportTypes.FirstOrDefault(r => r.Value == transcript.ReportType);
            }
            UpdateOptions();
        }

        /// <summary>
        /// Records can change while the dialog is open, so the title and option visibility are
        /// worked out again afterwards.
        /// </summary>
        protected override async Task OnRecordsChanged()
        {
            await base.OnRecordsChanged();
            UpdateOptions();
        }

        public IReadOnlyObservableList<string> FontFamilies => _systemInfo.FontFamilies;

        public bool AreTranscriptOptionsVisible
        {
            get { return _areTranscriptOptionsVisible; }
            set { Notifier.SetProperty(ref _areTranscriptOptionsVisible, value); }
        }

        public Option<Settings.TranscriptReportType> SelectedTranscriptReportType
        {
            get { return _selectedTranscriptReportType; }
            // If the value is unchanged, SetProperty returns false and the method exits early, so
            // no flags change and nothing is announced. Otherwise it marks only the option whose
            // Value equals the new one. For example, choosing Condensed sets only that option's
            // IsSelected, and null clears every option. The list is copied with ToArray before it
            // is walked.
            set
            {
                // NOTE: Using a hand-written select property,
                // so we can safely update the selected state
                // before notifying any changes.
                if (!Notifier.SetProperty(ref _selectedTranscriptReportType, value, out var _)) { return; }
                Array.ForEach(TranscriptReportTypes.ToArray(), r => r.IsSelected = r.Value == value?.Value);
                OnPropertyChanged(nameof(SelectedTranscriptReportType));
            }
        }
    }
}
