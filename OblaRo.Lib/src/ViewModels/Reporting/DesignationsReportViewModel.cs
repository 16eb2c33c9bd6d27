/*
 * Backs a dialog that sets up and starts designation and transcript reports for the chosen
 * records. When the view appears, it resets both report settings objects to defaults, fills the
 * option lists and copies the dialog's initial settings into bindable flags. A change of records
 * refreshes the ID summary and whether separate outputs are possible. On confirmation, validation
 * requires at least one report type; OnYesResult then copies the flags into each included report's
 * settings and back into the dialog settings before the base class runs, and OutputSettings
 * bundles the included reports into one combined object.
 */
using System.Collections.Generic;
using System.Linq;
using Autofac;
using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using System;
using Humanizer;
using System.IO;
using System.Threading.Tasks;
using OblaRo.Views;
using OblaRo.Web.Contracts;
using OblaRo.IO;

namespace OblaRo.ViewModels.Reporting
{
    /// <summary>
    /// Registered per dependency, so each resolution of IDesignationsReportViewModel gets its own
    /// instance with its own flags and settings objects.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IDesignationsReportViewModel))]
    public class DesignationsReportViewModel : ReportViewModelBase<ReportTypeSettings>, IDesignationsReportViewModel
    {
        /// <summary>
        /// Choice lists bound by the view. They stay empty until OnViewAppearing fills them, so
        /// before then the selection setters find no item to mark.
        /// </summary>
        public Options<TranscriptReportType> TranscriptReportTypes { get; } = new Options<TranscriptReportType>();
        public Options<TranscriptReportDesignationOverlapPriority> DesignationOverlapPriorities { get; } = new Options<TranscriptReportDesignationOverlapPriority>();

        /// <summary>
        /// Backing fields for the bindable properties below; each is written only through
        /// Notifier.SetProperty in its setter.
        /// </summary>
        private Option<TranscriptReportType> _selectedTranscriptReportType;
        private Option<TranscriptReportDesignationOverlapPriority> _selectedDesignationOverlapPriority;
        private bool _includeTranscriptReport;
        private bool _includeDesignationReport;
        private bool _showInFilesystem;
        private bool _isSingleFileOutput;
        private bool _showInViewer;
        private bool _highlightTranscriptText;
        private bool _printColorKey;
        private string _coverSubtitle;

        private bool _includeCoverPage;

        private bool _includeDateOnCover;
        private bool _numberPagesPerReport;
        private bool _hasMultipleOutputs;
        private string _ids;
        private string _idsLabel;
        private bool _confirmBeforeOverwrite;
        private bool _includeLinks;
        private bool _showEditedLineLabels;
        private bool _isFirstPageFull;
        private bool _useLegacyStyle;
        private bool _showOnlyPageLines;

        /// <summary>
        /// Only the confirm caption is set here; DisplayName is set later by UpdateOptions, once
        /// the type of the dialog settings is known.
        /// </summary>
        public DesignationsReportViewModel(ICaseContext caseContext, IViewModelContext viewModelContext) : base(caseContext, viewModelContext)
        {
            YesOkCaption = "Create Report";
        }

        /// <summary>
        /// Working settings for each report kind. Both are reset by SetDefaults each time the view
        /// appears, filled from the flags in OnYesResult and added by reference in OutputSettings.
        /// </summary>
        public OblaRo.Settings.TranscriptReportSettings TranscriptReportSettings { get; } = new OblaRo.Settings.TranscriptReportSettings();

        public OblaRo.Settings.DesignationReportSettings DesignationReportSettings { get; } = new OblaRo.Settings.DesignationReportSettings();

        /// <summary>
        /// Picks the dialog title from the runtime type of DialogSettings; any other type, or null,
        /// leaves DisplayName unchanged. Called at the end of OnViewAppearing and OnRecordsChanged.
        /// </summary>
        protected void UpdateOptions()
        {
            switch (DialogSettings)
            {
                case OblaRo.Settings.DesignationReportSettings _:
                    DisplayName = "Create Designation Report";
                    break;
                case OblaRo.Settings.TranscriptReportSettings _:
                    DisplayName = "Create Transcript Report";
                    break;
            }
        }

        /// <summary>
        /// Only an included report's settings are filled; an excluded report keeps the defaults set
        /// when the view appeared. Missing selections fall back to Standard, IdName and Default.
        /// </summary>
        protected override async Task OnYesResult()
        {
            if (IncludeTranscriptReport)
            {
                var settings = TranscriptReportSettings;
                settings.ReportType = SelectedTranscriptReportType?.Value ?? TranscriptReportType.Standard;
                settings.ShowInFilesystem = ShowInFilesystem;
                settings.IsSingleFileOutput = IsSingleFileOutput;
                settings.NumberPagesPerReport = NumberPagesPerReport;
                settings.ShowInViewer = ShowInViewer;
                settings.PrintColorKey = PrintColorKey;
                settings.CoverSubtitle = CoverSubtitle;
                settings.IncludeCoverPage = IncludeCoverPage;
                settings.IncludeDateOnCover = IncludeDateOnCover;
                settings.HighlightTranscriptText = HighlightTranscriptText;
                settings.ConfirmBeforeOverwrite = ConfirmBeforeOverwrite;
                settings.FilenameFormat = SelectedFilenameFormat?.Value ?? IO.FilenameFormat.IdName;
                settings.IsFirstPageFull = IsFirstPageFull;
                // The single UseLegacyStyle flag maps onto ReportStyle: true gives Legacy, false
                // gives Standard, the reverse of the test in OnViewAppearing.
                settings.Style = UseLegacyStyle ? ReportStyle.Legacy : ReportStyle.Standard;
                settings.DesignationOverlapPriority = SelectedDesignationOverlapPriority?.Value ?? TranscriptReportDesignationOverlapPriority.Default;
            }

            if (IncludeDesignationReport)
            {
                var settings = DesignationReportSettings;
                settings.ShowInFilesystem = ShowInFilesystem;
                settings.IsSingleFileOutput = IsSingleFileOutput;
                settings.NumberPagesPerReport = NumberPagesPerReport;
                settings.ShowInViewer = ShowInViewer;
                settings.PrintColorKey = PrintColorKey;
                settings.CoverSubtitle = CoverSubtitle;
                settings.IncludeCoverPage = IncludeCoverPage;
                settings.IncludeDateOnCover = IncludeDateOnCover;
                settings.ConfirmBeforeOverwrite = ConfirmBeforeOverwrite;
                settings.FilenameFormat = SelectedFilenameFormat?.Value ?? IO.FilenameFormat.IdName;
                // IncludeLinks, ShowEditedLineLabels and ShowOnlyPageLines go only to the
                // designation report. HighlightTranscriptText, IsFirstPageFull, the report type
                // and the overlap priority go only to the transcript report.
                settings.IncludeLinks = IncludeLinks;
                settings.ShowEditedLineLabels = ShowEditedLineLabels;
                settings.Style = UseLegacyStyle ? ReportStyle.Legacy : ReportStyle.Standard;
                settings.ShowOnlyPageLines = ShowOnlyPageLines;
            }

            // The switch tests InitialSettings but writes into DialogSettings. If the matching
            // report was not included, only the filename format is carried over and the other
            // stored options stay as they were. If InitialSettings is neither type, nothing is
            // saved.
            if (DialogSettings is {} newInitialSettings)
            {
                // Save to initial settings so we default to the last used options next time the dialog opens
                switch (InitialSettings)
                {
                    case OblaRo.Settings.DesignationReportSettings _:
                        if (IncludeDesignationReport)
                            DesignationReportSettings.CopyTo(newInitialSettings);
                        else
                            newInitialSettings.FilenameFormat = SelectedFilenameFormat?.Value ?? IO.FilenameFormat.IdName;
                        break;
                    case OblaRo.Settings.TranscriptReportSettings _:
                        if (IncludeTranscriptReport)
                            TranscriptReportSettings.CopyTo(newInitialSettings);
                        else
                            newInitialSettings.FilenameFormat = SelectedFilenameFormat?.Value ?? IO.FilenameFormat.IdName;
                        break;
                }
            }

            // Runs last, so anything the base class reads from this view model sees the filled
            // settings and the updated DialogSettings.
            await base.OnYesResult();
        }

        /// <summary>
        /// With neither report chosen, shows a warning and returns false without asking the base
        /// validation; otherwise the base decides.
        /// </summary>
        protected override async Task<bool> ValidateYesResult()
        {
            if (IncludeDesignationReport == false && IncludeTranscriptReport == false)
            {
                await NavigationService.ShowWarningDialog("Please choose at least one report type.", "Error", false);
                return false;
            }

            return await base.ValidateYesResult();
        }

        /// <summary>
        /// Order matters. The option lists are filled before the selections are set so the setters
        /// can mark the matching item, and SetDefaults runs before the initial settings are applied
        /// so an excluded report starts from defaults.
        /// </summary>
        protected override void OnViewAppearing()
        {
            base.OnViewAppearing();

            // Options are created unselected; the selected one is marked later, when
            // SelectedTranscriptReportType is assigned.
            TranscriptReportTypes.SetItems(new[]
            {
                Option.Create("Full page", TranscriptReportType.Standard, false),
                Option.Create("Condensed - Horizontal", TranscriptReportType.Condensed, false),
                Option.Create("Condensed - Vertical", TranscriptReportType.CondensedVertical, false)
            }.AsReadOnlyArray());

            DesignationOverlapPriorities.SetItems(new[]
            {
                Option.Create("Use designation list order", TranscriptReportDesignationOverlapPriority.SceneDisplayOrder, false),
                Option.Create("Use highlighter order", TranscriptReportDesignationOverlapPriority.HighlighterId, false)
            }.AsReadOnlyArray());

            DesignationReportSettings.SetDefaults();
            TranscriptReportSettings.SetDefaults();

            // Only the report matching the type of InitialSettings is preselected. If it is
            // neither type, every flag keeps the value it already holds.
            if (InitialSettings is DesignationReportSettings designationReportSettings)
            {
                IncludeTranscriptReport = false;
                IncludeDesignationReport = true;
                ShowInFilesystem = designationReportSettings.ShowInFilesystem;
                IsSingleFileOutput = designationReportSettings.IsSingleFileOutput;
                NumberPagesPerReport = designationReportSettings.NumberPagesPerReport;
                ShowInViewer = designationReportSettings.ShowInViewer;
                PrintColorKey = designationReportSettings.PrintColorKey;
                CoverSubtitle = designationReportSettings.CoverSubtitle;
                IncludeCoverPage = designationReportSettings.IncludeCoverPage;
                IncludeDateOnCover = designationReportSettings.IncludeDateOnCover;
                ConfirmBeforeOverwrite = designationReportSettings.ConfirmBeforeOverwrite;
                IncludeLinks = designationReportSettings.IncludeLinks;
                ShowEditedLineLabels = designationReportSettings.ShowEditedLineLabels;
                UseLegacyStyle = designationReportSettings.Style == ReportStyle.Legacy;
                ShowOnlyPageLines = designationReportSettings.ShowOnlyPageLines;
            }
            else if (InitialSettings is TranscriptReportSettings transcriptReportSettings)
            {
                IncludeTranscriptReport = true;
                IncludeDesignationReport = false;
                ShowInFilesystem = transcriptReportSettings.ShowInFilesystem;
                IsSingleFileOutput = transcriptReportSettings.IsSingleFileOutput;
                NumberPagesPerReport = transcriptReportSettings.NumberPagesPerReport;
                ShowInViewer = transcriptReportSettings.ShowInViewer;
                PrintColorKey = transcriptReportSettings.PrintColorKey;
                CoverSubtitle = transcriptReportSettings.CoverSubtitle;
                IncludeCoverPage = transcriptReportSettings.IncludeCoverPage;
                IncludeDateOnCover = transcriptReportSettings.IncludeDateOnCover;
                HighlightTranscriptText = transcriptReportSettings.HighlightTranscriptText;
                ConfirmBeforeOverwrite = transcriptReportSettings.ConfirmBeforeOverwrite;
                IsFirstPageFull = transcriptReportSettings.IsFirstPageFull;
                UseLegacyStyle = transcriptReportSettings.Style == ReportStyle.Legacy;
            }

            // The transcript type and overlap priority come from the application-wide reporting
            // settings, not from InitialSettings. If the stored value matches no option, the first
            // item is used, which is Full page or Use designation list order.
            var selReportType = AppSettings.Reporting.TranscriptReportSettings.ReportType;
            SelectedTranscriptReportType = TranscriptReportTypes.FirstOrDefault(r => r?.Value == selReportType) ?? TranscriptReportTypes.FirstOrDefault();

            var selOverlapPriority = AppSettings.Reporting.TranscriptReportSettings.DesignationOverlapPriority;
            SelectedDesignationOverlapPriority = DesignationOverlapPriorities.FirstOrDefault(r => r?.Value == selOverlapPriority) ?? DesignationOverlapPriorities.FirstOrDefault();
            
            UpdateOptions();
        }

        /// <summary>
        /// Counts scripts plus depositions, treating a null collection as zero. Example: one script
        /// and no depositions give a total of 1, so HasMultipleOutputs is false unless both report
        /// types are included, which makes it true.
        /// </summary>
        protected void OnOutputsChanged()
        {
            var scriptCount = Scripts?.Count ?? 0;
            var depoCount = Depositions?.Count ?? 0;
            var total = scriptCount + depoCount;
            var hasMultipleOutputs = total > 1;

            // Should we show the option to create separate reports for each file / style?
            HasMultipleOutputs = hasMultipleOutputs || (IncludeTranscriptReport && IncludeDesignationReport);
        }

        /// <summary>
        /// Finds the media for the current records through a read-only repository that is opened
        /// for this call and disposed before the summary is built.
        /// </summary>
        protected override async Task OnRecordsChanged()
        {
            await base.OnRecordsChanged();

            IReadOnlyArray<IL1Media> media;

            using (var repo = await CaseContext.Repository.OpenRead())
                media = await this.FindMedia<IScriptRecord, Deposition>(Records, repo);

            Ids = GetIds(media);
            // Example: two records that are both scripts give Designation List, pluralized by
            // Humanizer to Designation Lists; scripts mixed with depositions give ID or IDs.
            var label = HasScripts && HasDepositions ? "ID" : HasScripts ? "Designation List" : "Transcript";
            IdsLabel = (media.Count > 1) ? label.Pluralize() : label;

            // Recomputes HasMultipleOutputs, because the script and deposition counts may have
            // changed with the records.
            OnOutputsChanged();
            UpdateOptions();
        }

        /// <summary>
        /// A new option is marked selected in TranscriptReportTypes and every other item is
        /// cleared, comparing by value. Notifications are then raised for IsCondensed, which
        /// depends on this selection, and for the property itself.
        /// </summary>
        public Option<TranscriptReportType> SelectedTranscriptReportType
        {
            get => _selectedTranscriptReportType;
            set
            {
                if (Notifier.SetProperty(ref _selectedTranscriptReportType, value, out _, false))
                {
                    foreach (var item in TranscriptReportTypes.WhereNotNull())
                        item.IsSelected = item.Value == value?.Value;

					OnPropertyChanged(nameof(IsCondensed));
                    OnPropertyChanged(nameof(SelectedTranscriptReportType));
				}
            }
        }

        /// <summary>
        /// Keeps the IsSelected flags of DesignationOverlapPriorities in step with the chosen
        /// value, in the same way as the transcript report type.
        /// </summary>
        public Option<TranscriptReportDesignationOverlapPriority> SelectedDesignationOverlapPriority
        {
            get => _selectedDesignationOverlapPriority;
            set
            {
                if (Notifier.SetProperty(ref _selectedDesignationOverlapPriority, value, out _, false))
                {
                    foreach (var item in DesignationOverlapPriorities.WhereNotNull())
                        item.IsSelected = item.Value == value?.Value;

                    OnPropertyChanged(nameof(SelectedDesignationOverlapPriority));
                }
            }
        }

        /// <summary>
        /// Builds a new combined object on every read. Shared output options come from the flags,
        /// and the filename format comes from DialogSettings, which OnYesResult updates first. The
        /// lightness limit is the larger of the two reports' values, even when one report is
        /// excluded. Included reports are added by reference, designation first.
        /// </summary>
        public override ReportTypeSettings OutputSettings
        {
            get
            {
                var settings = new CombinedReportSettings
                {
                    IsSingleFileOutput = IsSingleFileOutput,
                    ConfirmBeforeOverwrite = ConfirmBeforeOverwrite,
                    ShowInFilesystem = ShowInFilesystem,
                    ShowInViewer = ShowInViewer,
                    NumberPagesPerReport = NumberPagesPerReport,
                    FilenameFormat = DialogSettings?.FilenameFormat ?? IO.FilenameFormat.IdName,
                    MaxPerceivedTextLightness = Math.Max(DesignationReportSettings.MaxPerceivedTextLightness, TranscriptReportSettings.MaxPerceivedTextLightness)
                };

                if (IncludeDesignationReport)
                    settings.Reports.Add(DesignationReportSettings);

                if (IncludeTranscriptReport)
                    settings.Reports.Add(TranscriptReportSettings);

                return settings;
            }
        }
        
		/// <summary>
		/// Display text built by GetIds from the media found in OnRecordsChanged; IdsLabel names
		/// what these IDs are.
		/// </summary>
		public string Ids
        {
            get => _ids;
            set => Notifier.SetProperty(ref _ids, value);
        }

        public string IdsLabel
        {
            get => _idsLabel;
            set => Notifier.SetProperty(ref _idsLabel, value);
        }

        /// <summary>
        /// A change recomputes HasMultipleOutputs and raises IsCondensed, since both depend on this
        /// flag.
        /// </summary>
        public bool IncludeTranscriptReport
        {
            get => _includeTranscriptReport;
            set
            {
                if (Notifier.SetProperty(ref _includeTranscriptReport, value, out _, true))
                {
                    OnOutputsChanged();
                    OnPropertyChanged(nameof(IsCondensed));
                    OnPropertyChanged(nameof(IncludeTranscriptReport));
                }
            }
        }

        /// <summary>
        /// Only HasMultipleOutputs depends on this flag, so IsCondensed is not raised here.
        /// </summary>
        public bool IncludeDesignationReport
        {
            get => _includeDesignationReport;
        
			set
            {
                if (Notifier.SetProperty(ref _includeDesignationReport, value, out _, true))
                {
                    OnOutputsChanged();
                    OnPropertyChanged(nameof(IncludeDesignationReport));
                }
            }
        }

        /// <summary>
        /// Within this class it is written only by OnOutputsChanged.
        /// </summary>
        public bool HasMultipleOutputs
        {
            get => _hasMultipleOutputs;
            set => Notifier.SetProperty(ref _hasMultipleOutputs, value);
        }

        public bool ShowInFilesystem
        {
            get => _showInFilesystem;
            set => Notifier.SetProperty(ref _showInFilesystem, value);
        }

        public bool ConfirmBeforeOverwrite
        {
            get => _confirmBeforeOverwrite;
            set => Notifier.SetProperty(ref _confirmBeforeOverwrite, value);
        }

        public bool IsSingleFileOutput
        {
            get => _isSingleFileOutput;
            set => Notifier.SetProperty(ref _isSingleFileOutput, value);
        }
        
        public bool NumberPagesPerReport
        {
            get => _numberPagesPerReport;
            set => Notifier.SetProperty(ref _numberPagesPerReport, value);
        }

        public bool ShowInViewer
        {
            get => _showInViewer;
            set => Notifier.SetProperty(ref _showInViewer, value);
        }

        public bool HighlightTranscriptText
        {
            get => _highlightTranscriptText;
            set => Notifier.SetProperty(ref _highlightTranscriptText, value);
        }

        public bool PrintColorKey
        {
            get => _printColorKey;
            set => Notifier.SetProperty(ref _printColorKey, value);
        }

        /// <summary>
        /// Also raises HasCoverSubtitle, which is computed from this value; null and empty both
        /// count as no subtitle.
        /// </summary>
        public string CoverSubtitle
        {
            get => _coverSubtitle;
            set
            {
                if (Notifier.SetProperty(ref _coverSubtitle, value, out _, true))
                {
                    OnPropertyChanged(nameof(HasCoverSubtitle));
                    OnPropertyChanged(nameof(CoverSubtitle));
                }
            }
        }

        public bool HasCoverSubtitle => !string.IsNullOrEmpty(CoverSubtitle);

        public bool IncludeCoverPage
        {
            get => _includeCoverPage;
            set => Notifier.SetProperty(ref _includeCoverPage, value);
        }

        public bool IncludeDateOnCover
        {
            get => _includeDateOnCover;
            set => Notifier.SetProperty(ref _includeDateOnCover, value);
        }

        public bool IncludeLinks
        {
            get => _includeLinks;
            set => Notifier.SetProperty(ref _includeLinks, value);
        }

        public bool ShowEditedLineLabels
        {
            get => _showEditedLineLabels;
            set => Notifier.SetProperty(ref _showEditedLineLabels, value);
        }

        public bool IsFirstPageFull
        {
            get => _isFirstPageFull;
            set => Notifier.SetProperty(ref _isFirstPageFull, value);
        }

        /// <summary>
        /// True when the transcript report is included and its type is anything but Standard. This
        /// includes the case where no type is selected, because a null value compares unequal to
        /// Standard.
        /// </summary>
        public bool IsCondensed => IncludeTranscriptReport && SelectedTranscriptReportType?.Value != TranscriptReportType.Standard;

        /// <summary>
        /// Applies to both reports, as ReportStyle.Legacy when true and ReportStyle.Standard when
        /// false.
        /// </summary>
        public bool UseLegacyStyle
        {
            get => _useLegacyStyle;
            set => Notifier.SetProperty(ref _useLegacyStyle, value);
        }

        public bool ShowOnlyPageLines
        {
            get => _showOnlyPageLines;
            set => Notifier.SetProperty(ref _showOnlyPageLines, value);
        }
    }
}
