/*
 * Drives the export dialog by turning a requested export kind into the concrete output formats and
 * option panels the view shows, checking the choices, and keeping them in Settings between
 * sessions. Format names the requested kind. UpdateOptions switches on its type flag, sets the
 * visibility flags, and rebuilds Formats when asked; UpdateDesignationOptions handles the three
 * script kinds. Once SelectedFormat is set it takes over from Format, and setting it reruns
 * UpdateOptions without rebuilding the list. OnViewAppearing loads every option from Settings and
 * restores the saved format for the kind; ValidateYesResult rejects unusable input, and
 * OnYesResult writes the options back.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO.Export;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels
{
    /// <summary>
    /// Holds one flag per export option plus the two option lists. Most setters only store the
    /// value and notify. SelectedFormat, Format and a few exhibit list and visibility setters have
    /// side effects, described on each.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IExportViewModel))]
    public class ExportViewModel : ExportViewModelBase, IExportViewModel
    {
        #region Fields

        /// <summary>
        /// Backing value for Format. OnYesResult writes this field directly, so that assignment
        /// runs neither UpdateOptions nor a change notification.
        /// </summary>
        ExportFormat _format;
        bool _hasNoOptions;
        bool _includeAnnotationsInExhibitList;
        bool _includeAnnotationsInNotebooks;
        bool _includeAnnotationsInScenes;
        bool _includeAudiovisualsInExhibitList;
        bool _includeBatesNumbersInExhibitList;
        bool _includeDesignationListsInExhibitList;
        bool _includeDocumentsInExhibitList;
        bool _includeDocumentsInNotebooks;
        bool _includeMediaIdsInExhibitList;
        bool _includeMediaScriptsInExhibitList;
        bool _includeNamesInExhibitList;
        bool _includePageCountsInExhibitList;
        bool _includePagesInExhibitList;
        bool _includeScriptsInNotebooks;
        bool _includeSubnotebooks;
        bool _includeTranscriptsInExhibitList;
        bool _includeTranscriptsInScenes;
        bool _isFilenameFormatVisible;
        bool _isFormatVisible;
        bool _isIncludeNotebookPackageOptionsVisible;
        bool _hasExhibitListOptions;
        bool _includeOnlyNotebookContentsInExhibitList;
        bool _isTranscriptTextExport;
        bool _includeLineNumbersInTranscriptTextExport;
        bool _includePageNumbersInTranscriptTextExport;
        bool _includePageBreaksInTranscriptTextExport;
        bool _includeTimestampsInTranscriptTextExport;
        bool _singleOutputFile;
        bool _isSingleOutputFileOptionVisible;
        bool _isSingleOutputFileForced;
        bool _isAdvancedOptionsVisible;
        bool _hasDesignationOptions;
        bool _hasMediaScriptXmlOptions;
        bool _hasDesignationScriptXmlOptions;
        bool _includeOnlyAdmittedMediaInExhibitList;
        /// <summary>
        /// Null until UpdateOptions or OnViewAppearing picks an entry from Formats; while it is
        /// null, UpdateOptions falls back to Format.
        /// </summary>
        Option<ExportFormat>? _selectedFormat;
        Option<DesignationLineFormat>? _selectedDesignationLineFormat;
        bool _includeAdmittedDateInExhibitList;

        #endregion

        #region Properties

        /// <summary>
        /// Concrete output formats offered for the current kind. UpdateOptions clears and refills
        /// it only when resetFormats is true, and after such a reset it stays empty for transcript
        /// exports.
        /// </summary>
        public Options<ExportFormat> Formats { get; } = new Options<ExportFormat>();
        /// <summary>
        /// Filled once by the constructor and never rebuilt; OnViewAppearing selects from it by the
        /// saved DesignationLineFormat.
        /// </summary>
        public Options<DesignationLineFormat> DesignationLineFormats { get; } = new Options<DesignationLineFormat>();

        #endregion

        #region Constructors

        public ExportViewModel(ICaseContext caseContext, IViewModelContext viewModelContext) : base(caseContext, viewModelContext)
        {
            // Replaced by UpdateOptions once a format is known; its default branch sets this same
            // title again.
            DisplayName = "Export";

            // The Standard entry starts flagged as selected, but SelectedDesignationLineFormat
            // stays null until OnViewAppearing matches the saved setting against these values.
            DesignationLineFormats.SetItems(ReadOnlyArray.AsReadOnlyArray(
                Option.Create("OblaRo Designation Format", DesignationLineFormat.Standard, isSelected: true),
                Option.Create("PG:LN - PG:LN no text", DesignationLineFormat.Friendly),
                Option.Create("PG:LN - PG:LN with text (won't re-import)", DesignationLineFormat.FriendlyWithText),
                Option.Create("Tab-Delimited (won't re-import)", DesignationLineFormat.TabDelimited)
            ));
        }

        #endregion

        #region Methods

        /// <summary>
        /// Only toggles whether the advanced panel is shown; whether there is anything to show is
        /// HasAdvancedOptions. UpdateOptions never resets this flag, so it survives format changes.
        /// </summary>
        public void ShowAdvancedOptions()
        {
            IsAdvancedOptionsVisible = true;
        }

        public void HideAdvancedOptions()
        {
            IsAdvancedOptionsVisible = false;
        }

        /// <summary>
        /// Recomputes the title, OK caption and visibility flags for the effective format. With
        /// resetFormats true it also rebuilds Formats and points the help command at the kind's
        /// topic. Format's setter and OnViewAppearing pass true; SelectedFormat's setter passes
        /// false so the user's choice isn't replaced by a fresh list.
        /// </summary>
        protected override void UpdateOptions(bool resetFormats)
        {
            if (resetFormats)
                Formats.Clear();

            // Every flag that a branch below may turn on is cleared first, so moving from an XML
            // script format to an exhibit list doesn't leave script panels shown.
            // IsFilenameFormatVisible is not cleared here: the Transcripts and default branches
            // keep whatever value it had.
            IsFormatVisible = false;
            IsIncludeNotebookPackageOptionsVisible = false;
            IsSingleOutputFileOptionVisible = false;
            IsSingleOutputFileForced = false;
            IsTranscriptTextExport = false;
            HasDesignationOptions = false;
            HasExhibitListOptions = false;
            HasDesignationScriptXmlOptions = false;
            HasMediaScriptXmlOptions = false;
            HasNoOptions = false;
            YesOkCaption = "Begin Export";

            // The user's pick wins over the requested kind; before any option has been selected,
            // Format decides.
            var format = SelectedFormat?.Value ?? Format;

            // Switching on the type flag groups concrete formats by kind. For example,
            // NotebooksAsPackage and NotebooksAsText both reach the Notebooks case, where the
            // branch then tests the concrete value itself.
            switch (format.GetTypeFlag())
            {
                case ExportFormat.DesignationScripts:
                    DisplayName = "Export Designations";
                    UpdateDesignationOptions<DesignationScript>(resetFormats, format);

                    // Topic and command refresh happen only on a reset, when the kind itself
                    // changed; picking another format of the same kind keeps the current help
                    // topic.
                    if (resetFormats)
                    {
                        HelpTopicParameter.Topic = HelpTopic.ExportDesignationScripts;
                        this.Commands.ShowHelpTopic.Invalidate();
                    }
                    break;
                case ExportFormat.MediaScripts:
                    DisplayName = "Export Media Scripts";
                    UpdateDesignationOptions<MediaScript>(resetFormats, format);

                    if (resetFormats)
                    {
                        HelpTopicParameter.Topic = HelpTopic.ExportMediaScripts;
                        this.Commands.ShowHelpTopic.Invalidate();
                    }
                    break;
                case ExportFormat.TimelineScripts:
                    DisplayName = "Export Timeline Scripts";
                    UpdateDesignationOptions<TimelineScript>(resetFormats, format);

                    if (resetFormats)
                    {
                        HelpTopicParameter.Topic = HelpTopic.ExportTimelineScripts;
                        this.Commands.ShowHelpTopic.Invalidate();
                    }
                    break;
                case ExportFormat.ExhibitList:
                    DisplayName = "Export Exhibit List";
                    HasExhibitListOptions = true;
                    IsFilenameFormatVisible = false;

                    if (resetFormats)
                    {
                        // One choice only, so IsFormatVisible ends false below, while the list
                        // still gives SelectedFormat a value.
                        Formats.SetItems(Option.Create("Exhibit List", ExportFormat.ExhibitListAsText));

                        HelpTopicParameter.Topic = HelpTopic.ExportExhibitList;
                        this.Commands.ShowHelpTopic.Invalidate();
                    }
                    break;
                case ExportFormat.Notebooks:
                    DisplayName = "Export Notebooks";

                    // A single export file is forced only when exactly one Notebook record has
                    // IsAttachmentRequired false; other record types and notebooks requiring
                    // attachments don't count. Example: one such notebook plus one with
                    // attachments required gives a count of 1, so the choice is forced and hidden;
                    // zero or two such notebooks leave the option shown.
                    var isSingleFileForced = Records.Count(r => r is Notebook { IsAttachmentRequired: false }) == 1;

                    IsSingleOutputFileForced = isSingleFileForced;
                    IsSingleOutputFileOptionVisible = !isSingleFileForced;
                    // Package-only options depend on the concrete format, so they update on every
                    // call, not just on a reset.
                    IsIncludeNotebookPackageOptionsVisible = format == ExportFormat.NotebooksAsPackage;
                    IsFilenameFormatVisible = false;

                    if (resetFormats)
                    {
                        // isSelected carries the current concrete format into the new list, so the
                        // selection step below keeps it. When neither entry matches, the first
                        // one, Notebook Package, is chosen.
                        Formats.SetItems(ReadOnlyArray.AsReadOnlyArray(
                            Option.Create("Notebook Package", ExportFormat.NotebooksAsPackage, isSelected: format == ExportFormat.NotebooksAsPackage),
                            Option.Create("Notebook Text File", ExportFormat.NotebooksAsText, isSelected: format == ExportFormat.NotebooksAsText)
                        ));

                        HelpTopicParameter.Topic = HelpTopic.ExportNotebooks;
                        this.Commands.ShowHelpTopic.Invalidate();
                    }

                    break;
                case ExportFormat.Transcripts:
                    // Only the text form of a transcript export has settings of its own; any other
                    // transcript format shows the no-options state. Neither branch fills Formats.
                    if (format == ExportFormat.TranscriptsAsText)
                    {
                        DisplayName = "Export Transcripts";
                        IsTranscriptTextExport = true;
                    }
                    else
                    {
                        DisplayName = "Export Transcripts";
                        HasNoOptions = true;
                    }
                    break;
                default:
                    // Unknown kinds get the generic title and no option panels, because every flag
                    // was cleared above.
                    DisplayName = "Export";
                    break;
            }

            // Picks the option flagged as selected, else the first one. Setting SelectedFormat
            // reruns this method with resetFormats false; the option found there is normally the
            // one already selected, so the nested setter stops at its no-change check. The format
            // list is shown only with two or more choices: there are two for notebooks and three
            // for designation and media scripts, but one for exhibit lists and timeline scripts.
            if (Formats.Count > 0)
            {
                SelectedFormat = Formats.FirstOrDefault(f => f?.IsSelected ?? false) ?? Formats[0];
                IsFormatVisible = Formats.Count > 1;
            }
        }

        /// <summary>
        /// Sets the options shared by designation, media and timeline script exports. TScript decides
        /// which records are counted for the single-file rule.
        /// </summary>
        protected void UpdateDesignationOptions<TScript>(bool resetFormats, ExportFormat format) where TScript : IScriptRecord
        {
            // TextMap CSV counts as text here, so it gets the single-file choice;
            // HasDesignationOptions below tests IsPlainTextFormat alone.
            var isPlainText = format.IsPlainTextFormat() || format.IsTextMapFormat();
            // Zero or one record of the script type counts as a single file. Example: three
            // MediaScript records exported as text leave the option visible and not forced, while
            // one record forces it and hides the choice. An XML format sets neither flag, whatever
            // the count.
            var isSingleFile = Records.OfType<TScript>().Count() <= 1;

            IsSingleOutputFileForced = isPlainText && isSingleFile;
            IsSingleOutputFileOptionVisible = isPlainText && !isSingleFile;
            HasDesignationOptions = format.IsPlainTextFormat();
            IsFilenameFormatVisible = true;

            // Both XML flags are set together for every script kind. HasScriptXmlOptions reads
            // true if either flag is set.
            if (format.IsXmlFormat())
            {
                HasMediaScriptXmlOptions = true;
                HasDesignationScriptXmlOptions = true;
            }

            if (resetFormats)
            {
                // The designation test comes first and the timeline test uses the type flag.
                // Whatever remains, which for the three callers is the MediaScripts case, gets the
                // media script list.
                if (format.IsDesignationScript())
                {
                    Formats.SetItems(ReadOnlyArray.AsReadOnlyArray(
                        Option.Create("Designation Text File", ExportFormat.DesignationScriptsAsText, isSelected: format == ExportFormat.DesignationScriptsAsText),
                        Option.Create("Designation XML File", ExportFormat.DesignationScriptsAsXml, isSelected: format == ExportFormat.DesignationScriptsAsXml),
                        Option.Create("TextMap Annotations File (CSV)", ExportFormat.DesignationScriptsAsTextMap, isSelected: format == ExportFormat.DesignationScriptsAsTextMap)
                    ));
                }
                else if (format.GetTypeFlag() == ExportFormat.TimelineScripts)
                {
                    // Timeline scripts export as XML only, the form Import Timeline Scripts reads.
                    Formats.SetItems(Option.Create("Timeline Script XML File", ExportFormat.TimelineScriptsAsXml));
                }
                else
                {
                    Formats.SetItems(ReadOnlyArray.AsReadOnlyArray(
                        Option.Create("Media Script Text File", ExportFormat.MediaScriptsAsText, isSelected: format == ExportFormat.MediaScriptsAsText),
                        Option.Create("Media Script XML File", ExportFormat.MediaScriptsAsXml, isSelected: format == ExportFormat.MediaScriptsAsXml),
                        Option.Create("TextMap Annotations File (CSV)", ExportFormat.MediaScriptsAsTextMap, isSelected: format == ExportFormat.MediaScriptsAsTextMap)
                    ));
                }
            }
        }

        /// <summary>
        /// Runs the checks that must pass before the export begins, showing a warning and returning
        /// false at the first failure. The folder test applies to every format. The exhibit list
        /// tests run only when the selected format is an exhibit list, and a null SelectedFormat
        /// skips them.
        /// </summary>
        async protected override Task<bool> ValidateYesResult()
        {
            // Checked first, so a bad path is reported even when the option checks below would
            // also fail.
            if (!ViewModelContext.FileManager.IsFolderValidOrCreateable(OutputFolderPath))
            {
                await NavigationService.ShowWarningDialog(
                    "Please use a different output path." + Str.Nl2 + "The exported files can't be saved to the location specified.",
                    "Error");

                return false;
            }

            var format = SelectedFormat?.Value;

            if (format?.IsExhibitList() == true)
            {
                // At least one of these seven content types must be on. Page counts,
                // admitted-only, admitted date and notebook-only settings are not part of this
                // test, so turning on only page counts still fails.
                if (!IncludeDocumentsInExhibitList && !IncludePagesInExhibitList && !IncludeAnnotationsInExhibitList && !IncludeAudiovisualsInExhibitList && !IncludeTranscriptsInExhibitList && !IncludeDesignationListsInExhibitList && !IncludeMediaScriptsInExhibitList)
                {
                    await NavigationService.ShowWarningDialog(
                        "Please choose at least one exhibit type to include in the export.", "Error");

                    return false;
                }

                // At least one identifier is required. Because the Bates setter also turns on
                // media IDs, Bates chosen through the setters never reaches this warning on its
                // own.
                if (!IncludeMediaIdsInExhibitList && !IncludeNamesInExhibitList && !IncludeBatesNumbersInExhibitList)
                {
                    await NavigationService.ShowWarningDialog(
                        "Please choose at least one valid media identifier (ID, name, and/or Bates) to include in the export.", "Error");

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Lets the base class act first, then copies every option from the dialog into Settings so
        /// that OnViewAppearing can restore them next time.
        /// </summary>
        async protected override Task OnYesResult()
        {
            await base.OnYesResult();

            Settings.IncludeSubnotebooks = IncludeSubnotebooks;
            Settings.IncludeAnnotationsInNotebooks = IncludeAnnotationsInNotebooks;
            Settings.IncludeScriptsInNotebooks = IncludeScriptsInNotebooks;
            Settings.IncludeDocumentsInNotebooks = IncludeDocumentsInNotebooks;
            Settings.IncludeAnnotationsInScenes = IncludeAnnotationsInScenes;
            Settings.IncludeTranscriptsInScenes = IncludeTranscriptsInScenes;
            Settings.IncludeDocumentsInExhibitList = IncludeDocumentsInExhibitList;
            Settings.IncludeAudiovisualsInExhibitList = IncludeAudiovisualsInExhibitList;
            Settings.IncludeTranscriptsInExhibitList = IncludeTranscriptsInExhibitList;
            Settings.IncludeDesignationListsInExhibitList = IncludeDesignationListsInExhibitList;
            Settings.IncludeMediaScriptsInExhibitList = IncludeMediaScriptsInExhibitList;
            Settings.IncludePageCountsInExhibitList = IncludePageCountsInExhibitList;
            Settings.IncludePagesInExhibitList = IncludePagesInExhibitList;
            Settings.IncludeAnnotationsInExhibitList = IncludeAnnotationsInExhibitList;
            Settings.IncludeBatesNumbersInExhibitList = IncludeBatesNumbersInExhibitList;
            Settings.IncludeNamesInExhibitList = IncludeNamesInExhibitList;
            Settings.IncludeMediaIdsInExhibitList = IncludeMediaIdsInExhibitList;
            Settings.IncludeOnlyAdmittedMediaInExhibitList = IncludeOnlyAdmittedMediaInExhibitList;
            Settings.IncludeAdmittedDateInExhibitList = IncludeAdmittedDateInExhibitList;
            Settings.IncludeOnlyNotebookContentsInExhibitList = IncludeOnlyNotebookContentsInExhibitList;
            Settings.IncludeLineNumbersInTranscriptTextExport = IncludeLineNumbersInTranscriptTextExport;
            Settings.IncludePageNumbersInTranscriptTextExport = IncludePageNumbersInTranscriptTextExport;
            Settings.IncludePageBreaksInTranscriptTextExport = IncludePageBreaksInTranscriptTextExport;
            Settings.IncludeTimestampsInTranscriptTextExport = IncludeTimestampsInTranscriptTextExport;
            Settings.OutputSingleFile = SingleOutputFile;
            // A null line format selection, which happens when no entry matched the saved value,
            // keeps the stored setting.
            Settings.DesignationLineFormat = SelectedDesignationLineFormat?.Value ?? Settings.DesignationLineFormat;
            Settings.OpenOutputFolder = OpenOutputFolder;

            // Without a selected format there is nothing to store per kind, so the saved formats
            // and the Format field stay as they were.
            if (SelectedFormat?.Value is not ExportFormat format)
                return;

            // Each kind keeps its own last concrete format, which OnViewAppearing reads back to
            // preselect it.
            if (format.IsDesignationScript())
                Settings.DesignationScriptFormat = SelectedFormat?.Value ?? Settings.DesignationScriptFormat;

            if (format.IsMediaScript())
                Settings.MediaScriptFormat = SelectedFormat?.Value ?? Settings.MediaScriptFormat;

            if (format.IsNotebook())
                Settings.NotebookFormat = SelectedFormat?.Value ?? Settings.NotebookFormat;

            // Written to the field rather than Format, so no UpdateOptions rebuild or change
            // notification runs as the dialog closes.
            _format = format;
        }

        /// <summary>
        /// Loads options from Settings before the base handler runs, then rebuilds the lists for
        /// Format and restores the kind's saved format. The assignments go through the setters, so
        /// the exhibit list rules between pages, Bates numbers and media IDs apply during loading.
        /// </summary>
        protected override void OnViewAppearing()
        {
            IncludeSubnotebooks = Settings.IncludeSubnotebooks;
            IncludeAnnotationsInNotebooks = Settings.IncludeAnnotationsInNotebooks;
            IncludeScriptsInNotebooks = Settings.IncludeScriptsInNotebooks;
            IncludeDocumentsInNotebooks = Settings.IncludeDocumentsInNotebooks;
            IncludeAnnotationsInScenes = Settings.IncludeAnnotationsInScenes;
            IncludeTranscriptsInScenes = Settings.IncludeTranscriptsInScenes;
            IncludeDocumentsInExhibitList = Settings.IncludeDocumentsInExhibitList;
            IncludeAudiovisualsInExhibitList = Settings.IncludeAudiovisualsInExhibitList;
            IncludeTranscriptsInExhibitList = Settings.IncludeTranscriptsInExhibitList;
            IncludeDesignationListsInExhibitList = Settings.IncludeDesignationListsInExhibitList;
            IncludeMediaScriptsInExhibitList = Settings.IncludeMediaScriptsInExhibitList;
            IncludePageCountsInExhibitList = Settings.IncludePageCountsInExhibitList;
            IncludePagesInExhibitList = Settings.IncludePagesInExhibitList;
            IncludeAnnotationsInExhibitList = Settings.IncludeAnnotationsInExhibitList;
            // Bates is loaded after pages and before media IDs. Example: saved Bates true with
            // media IDs false first turns pages and IDs on; then loading IDs as false turns Bates
            // back off.
            IncludeBatesNumbersInExhibitList = Settings.IncludeBatesNumbersInExhibitList;
            IncludeNamesInExhibitList = Settings.IncludeNamesInExhibitList;
            IncludeMediaIdsInExhibitList = Settings.IncludeMediaIdsInExhibitList;
            IncludeOnlyAdmittedMediaInExhibitList = Settings.IncludeOnlyAdmittedMediaInExhibitList;
            IncludeAdmittedDateInExhibitList = Settings.IncludeAdmittedDateInExhibitList;
            IncludeOnlyNotebookContentsInExhibitList = Settings.IncludeOnlyNotebookContentsInExhibitList;
            IncludeLineNumbersInTranscriptTextExport = Settings.IncludeLineNumbersInTranscriptTextExport;
            IncludePageNumbersInTranscriptTextExport = Settings.IncludePageNumbersInTranscriptTextExport;
            IncludePageBreaksInTranscriptTextExport = Settings.IncludePageBreaksInTranscriptTextExport;
            IncludeTimestampsInTranscriptTextExport = Settings.IncludeTimestampsInTranscriptTextExport;
            // Null when no entry matches the saved value; OnYesResult then keeps the stored
            // setting.
            SelectedDesignationLineFormat = DesignationLineFormats.FirstOrDefault(f => f?.Value == Settings.DesignationLineFormat);
            OpenOutputFolder = Settings.OpenOutputFolder;

            base.OnViewAppearing();

            // Rebuilt here so Formats holds the entries for the current kind before a saved choice
            // is looked up in it.
            UpdateOptions(resetFormats: true);

            // Starts from what UpdateOptions picked, which stays the answer for exhibit lists and
            // other kinds without a saved format setting.
            Option<ExportFormat>? selectedFormat = SelectedFormat;

            // Saved formats are matched against the rebuilt list. A saved format absent from it
            // gives null, and the final assignment then falls back to the first entry, or to null
            // when Formats is empty.
            if (Format.IsDesignationScript())
                selectedFormat = Formats.FirstOrDefault(f => f?.Value == Settings.DesignationScriptFormat);

            if (Format.IsMediaScript())
                selectedFormat = Formats.FirstOrDefault(f => f?.Value == Settings.MediaScriptFormat);

            if (Format.IsNotebook())
                selectedFormat = Formats.FirstOrDefault(f => f?.Value == Settings.NotebookFormat);

            // Runs the SelectedFormat setter, which reruns UpdateOptions without a reset.
            SelectedFormat = selectedFormat ?? Formats.FirstOrDefault();
        }

        #endregion

        #region Properties

        /// <summary>
        /// The user's concrete format choice. The setter mirrors the choice into each option's
        /// IsSelected and reruns UpdateOptions without rebuilding Formats. It raises its own
        /// notification only after those updates.
        /// </summary>
        public Option<ExportFormat>? SelectedFormat
        {
            get => _selectedFormat;
            set
            {
                // No change means no work. This check also ends the nested assignment that
                // UpdateOptions makes at its end.
                if (!this.Notifier.SetProperty(ref _selectedFormat, value, out _, false))
                    return;

                // Matching is by ExportFormat value, so an option object from outside Formats
                // still marks the matching entry. A null value clears every flag, and
                // UpdateOptions then falls back to Formats[0].
                foreach (var format in Formats.WhereNotNull())
                    format.IsSelected = format.Value == value?.Value;

                UpdateOptions(resetFormats: false);
                OnPropertyChanged(nameof(SelectedFormat));
            }
        }

        /// <summary>
        /// Same pattern as SelectedFormat but without an options update, since nothing else here
        /// reads the line format.
        /// </summary>
        public Option<DesignationLineFormat>? SelectedDesignationLineFormat
        {
            get => _selectedDesignationLineFormat;
            set
            {
                if (!this.Notifier.SetProperty(ref _selectedDesignationLineFormat, value, out _, false))
                    return;

                foreach (var format in DesignationLineFormats.WhereNotNull())
                    format.IsSelected = format.Value == value?.Value;

                OnPropertyChanged(nameof(SelectedDesignationLineFormat));
            }
        }

        /// <summary>
        /// The requested export kind or concrete format. A change clears and rebuilds Formats and
        /// the panels through UpdateOptions before the notification; UpdateOptions still prefers
        /// SelectedFormat when one is set.
        /// </summary>
        public ExportFormat Format
        {
            get => _format;
            set
            {
                if (!this.Notifier.SetProperty(ref _format, value, out _, true))
                    return;

                UpdateOptions(resetFormats: true);
                OnPropertyChanged(nameof(Format));
            }
        }

        /// <summary>
        /// Property to push changes to clients if there are no options other than format specified
        /// </summary>
        public bool HasNoOptions
        {
            get => _hasNoOptions;
            set => this.Notifier.SetProperty(ref _hasNoOptions, value);
        }

        /// <summary>
        /// Set by UpdateOptions, and true only when Formats holds more than one option.
        /// </summary>
        public bool IsFormatVisible
        {
            get => _isFormatVisible;
            set => this.Notifier.SetProperty(ref _isFormatVisible, value);
        }

        /// <summary>
        /// Shown for script exports and hidden for exhibit lists and notebooks; transcript and
        /// unknown kinds leave it unchanged.
        /// </summary>
        public bool IsFilenameFormatVisible
        {
            get => _isFilenameFormatVisible;
            set => this.Notifier.SetProperty(ref _isFilenameFormatVisible, value);
        }

        public bool IsSingleOutputFileOptionVisible
        {
            get => _isSingleOutputFileOptionVisible;
            set => this.Notifier.SetProperty(ref _isSingleOutputFileOptionVisible, value);
        }

        /// <summary>
        /// HasAdvancedOptions is computed from this flag, so both notifications are raised on a
        /// change.
        /// </summary>
        public bool IsIncludeNotebookPackageOptionsVisible
        {
            get => _isIncludeNotebookPackageOptionsVisible;
            set
            {
                if (!this.Notifier.SetProperty(ref _isIncludeNotebookPackageOptionsVisible, value, out _, true))
                    return;

                OnPropertyChanged(nameof(HasAdvancedOptions));
                OnPropertyChanged(nameof(IsIncludeNotebookPackageOptionsVisible));
            }
        }

        /// <summary>
        /// Each XML flag setter also notifies HasScriptXmlOptions, which has no backing field of
        /// its own.
        /// </summary>
        public bool HasDesignationScriptXmlOptions
        {
            get => _hasDesignationScriptXmlOptions;
            set
            {
                if (!this.Notifier.SetProperty(ref _hasDesignationScriptXmlOptions, value, out _, true))
                    return;

                OnPropertyChanged(nameof(HasScriptXmlOptions));
                OnPropertyChanged(nameof(HasDesignationScriptXmlOptions));
            }
        }

        public bool HasMediaScriptXmlOptions
        {
            get => _hasMediaScriptXmlOptions;
            set
            {
                if (!this.Notifier.SetProperty(ref _hasMediaScriptXmlOptions, value, out _, true))
                    return;

                OnPropertyChanged(nameof(HasScriptXmlOptions));
                OnPropertyChanged(nameof(HasMediaScriptXmlOptions));
            }
        }

        public bool HasScriptXmlOptions => HasMediaScriptXmlOptions || HasDesignationScriptXmlOptions;
        /// <summary>
        /// The notebook and scene options are stored in and restored from Settings, with no effect
        /// on other properties.
        /// </summary>
        public bool IncludeSubnotebooks
        {
            get => _includeSubnotebooks;
            set => this.Notifier.SetProperty(ref _includeSubnotebooks, value);
        }

        public bool IncludeAnnotationsInNotebooks
        {
            get => _includeAnnotationsInNotebooks;
            set => this.Notifier.SetProperty(ref _includeAnnotationsInNotebooks, value);
        }

        public bool IncludeScriptsInNotebooks
        {
            get => _includeScriptsInNotebooks;
            set => this.Notifier.SetProperty(ref _includeScriptsInNotebooks, value);
        }

        public bool IncludeDocumentsInNotebooks
        {
            get => _includeDocumentsInNotebooks;
            set => this.Notifier.SetProperty(ref _includeDocumentsInNotebooks, value);
        }

        public bool IncludeAnnotationsInScenes
        {
            get => _includeAnnotationsInScenes;
            set => this.Notifier.SetProperty(ref _includeAnnotationsInScenes, value);
        }

        public bool IncludeTranscriptsInScenes
        {
            get => _includeTranscriptsInScenes;
            set => this.Notifier.SetProperty(ref _includeTranscriptsInScenes, value);
        }

        /// <summary>
        /// Set by UpdateOptions when only one file can result. It does not change SingleOutputFile,
        /// which stays the user's own choice.
        /// </summary>
        public bool IsSingleOutputFileForced
        {
            get => _isSingleOutputFileForced;
            set => this.Notifier.SetProperty(ref _isSingleOutputFileForced, value);
        }

        public bool SingleOutputFile
        {
            get => _singleOutputFile;
            set => this.Notifier.SetProperty(ref _singleOutputFile, value);
        }

        public bool IsAdvancedOptionsVisible
        {
            get => _isAdvancedOptionsVisible;
            set => this.Notifier.SetProperty(ref _isAdvancedOptionsVisible, value);
        }

        /// <summary>
        /// Set only by UpdateDesignationOptions, and only for formats that pass IsPlainTextFormat.
        /// </summary>
        public bool HasDesignationOptions
        {
            get => _hasDesignationOptions;
            set => this.Notifier.SetProperty(ref _hasDesignationOptions, value);
        }

        /// <summary>
        /// Set only by the ExhibitList case of UpdateOptions.
        /// </summary>
        public bool HasExhibitListOptions
        {
            get => _hasExhibitListOptions;
            set => this.Notifier.SetProperty(ref _hasExhibitListOptions, value);
        }

        public bool IncludeDesignationListsInExhibitList
        {
            get => _includeDesignationListsInExhibitList;
            set => this.Notifier.SetProperty(ref _includeDesignationListsInExhibitList, value);
        }

        public bool IncludeMediaScriptsInExhibitList
        {
            get => _includeMediaScriptsInExhibitList;
            set => this.Notifier.SetProperty(ref _includeMediaScriptsInExhibitList, value);
        }

        public bool IncludeTranscriptsInExhibitList
        {
            get => _includeTranscriptsInExhibitList;
            set => this.Notifier.SetProperty(ref _includeTranscriptsInExhibitList, value);
        }

        public bool IncludeAudiovisualsInExhibitList
        {
            get => _includeAudiovisualsInExhibitList;
            set => this.Notifier.SetProperty(ref _includeAudiovisualsInExhibitList, value);
        }

        public bool IncludeDocumentsInExhibitList
        {
            get => _includeDocumentsInExhibitList;
            set => this.Notifier.SetProperty(ref _includeDocumentsInExhibitList, value);
        }

        public bool IncludePageCountsInExhibitList
        {
            get => _includePageCountsInExhibitList;
            set => this.Notifier.SetProperty(ref _includePageCountsInExhibitList, value);
        }

        /// <summary>
        /// Pages, media IDs and Bates numbers keep one rule: Bates on implies pages and media IDs
        /// on. Turning pages off clears Bates. The Bates setter turns pages on only when Bates
        /// itself is turned on, so the cascade ends after one step.
        /// </summary>
        public bool IncludePagesInExhibitList
        {
            get => _includePagesInExhibitList;
            set
            {
                // Returning on no change also keeps the cross calls from looping: when Bates turns
                // pages on, this setter receives true and does nothing more.
                if (!this.Notifier.SetProperty(ref _includePagesInExhibitList, value, out _, true))
                    return;

                // Bates numbers depend on pages existing
                if (!value)
                    IncludeBatesNumbersInExhibitList = false;

                OnPropertyChanged(nameof(IncludePagesInExhibitList));
            }
        }

        public bool IncludeAnnotationsInExhibitList
        {
            get => _includeAnnotationsInExhibitList;
            set => this.Notifier.SetProperty(ref _includeAnnotationsInExhibitList, value);
        }

        /// <summary>
        /// Example: with pages and IDs off, turning Bates on sets both to true. Their setters see
        /// true and leave Bates alone, and then this setter notifies.
        /// </summary>
        public bool IncludeBatesNumbersInExhibitList
        {
            get => _includeBatesNumbersInExhibitList;
            set
            {
                if (!this.Notifier.SetProperty(ref _includeBatesNumbersInExhibitList, value, out _, true))
                    return;

                if (value)
                {
                    // Pages and media ID's must be on if Bates are on
                    IncludePagesInExhibitList = true;
                    IncludeMediaIdsInExhibitList = true;
                }

                OnPropertyChanged(nameof(IncludeBatesNumbersInExhibitList));
            }
        }

        public bool IncludeNamesInExhibitList
        {
            get => _includeNamesInExhibitList;
            set => this.Notifier.SetProperty(ref _includeNamesInExhibitList, value);
        }

        /// <summary>
        /// Turning IDs off clears Bates but leaves pages as they are.
        /// </summary>
        public bool IncludeMediaIdsInExhibitList
        {
            get => _includeMediaIdsInExhibitList;
            set
            {
                if (!this.Notifier.SetProperty(ref _includeMediaIdsInExhibitList, value, out _, true))
                    return;

                // Bates numbers depend on media ID's
                if (!value)
                    IncludeBatesNumbersInExhibitList = false;

                OnPropertyChanged(nameof(IncludeMediaIdsInExhibitList));
            }
        }

        public bool IncludeOnlyAdmittedMediaInExhibitList
        {
            get => _includeOnlyAdmittedMediaInExhibitList;
            set => this.Notifier.SetProperty(ref _includeOnlyAdmittedMediaInExhibitList, value);
        }

        public bool IncludeAdmittedDateInExhibitList
        {
            get => _includeAdmittedDateInExhibitList;
            set => this.Notifier.SetProperty(ref _includeAdmittedDateInExhibitList, value);
        }

        public bool IncludeOnlyNotebookContentsInExhibitList
        {
            get => _includeOnlyNotebookContentsInExhibitList;
            set => this.Notifier.SetProperty(ref _includeOnlyNotebookContentsInExhibitList, value);
        }

        /// <summary>
        /// Set only in the TranscriptsAsText case. The four transcript text options below are still
        /// saved by OnYesResult for every export.
        /// </summary>
        public bool IsTranscriptTextExport
        {
            get => _isTranscriptTextExport;
            set => this.Notifier.SetProperty(ref _isTranscriptTextExport, value);
        }

        public bool IncludeLineNumbersInTranscriptTextExport
        {
            get => _includeLineNumbersInTranscriptTextExport;
            set => this.Notifier.SetProperty(ref _includeLineNumbersInTranscriptTextExport, value);
        }

        public bool IncludePageNumbersInTranscriptTextExport
        {
            get => _includePageNumbersInTranscriptTextExport;
            set => this.Notifier.SetProperty(ref _includePageNumbersInTranscriptTextExport, value);
        }

        public bool IncludePageBreaksInTranscriptTextExport
        {
            get => _includePageBreaksInTranscriptTextExport;
            set => this.Notifier.SetProperty(ref _includePageBreaksInTranscriptTextExport, value);
        }

        public bool IncludeTimestampsInTranscriptTextExport
        {
            get => _includeTimestampsInTranscriptTextExport;
            set => this.Notifier.SetProperty(ref _includeTimestampsInTranscriptTextExport, value);
        }

        /// <summary>
        /// The notebook package options are the only advanced options here; the setter of
        /// IsIncludeNotebookPackageOptionsVisible raises this property's notification.
        /// </summary>
        public bool HasAdvancedOptions => IsIncludeNotebookPackageOptionsVisible;

        #endregion
    }
}
