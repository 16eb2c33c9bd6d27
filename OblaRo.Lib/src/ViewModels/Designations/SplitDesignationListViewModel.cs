/*
 * A dialog view model for splitting the designation script in Source into several new designation
 * lists, each given a media ID counted up from the ID the user enters. When the view appears, the
 * split method and name format options are loaded from the transcript toolkit settings. Editing
 * the media ID or split method starts a throttled Validate, which predicts how many lists will be
 * made, checks the generated IDs against existing media in the case repository, and sets Message,
 * Error, IdPreview and IsValid. Confirming runs Validate again and saves the settings only if no
 * error remains.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Transcripts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.ViewModels.Designations
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ISplitDesignationListViewModel))]
    public class SplitDesignationListViewModel : CaseScopedDialogViewModel, ISplitDesignationListViewModel
    {
        public SplitDesignationListViewModel(ICaseContext caseContext, ITranscriptToolkit transcriptToolkit, IViewModelContext viewModelContext) : base(caseContext, viewModelContext)
        {
            DisplayName = "Split Designation List";
            YesOkCaption = "Save Changes"; // OK conflicts with button name
            TranscriptToolkit = transcriptToolkit;

            this.SetViewSynchronizationEnabled(NameFormats, true);
            this.SetViewSynchronizationEnabled(SplitMethods, true);
        }

        public DesignationScript? Source { get; set; }
        private ITranscriptToolkit TranscriptToolkit { get; }

        public string? MediaId
        {
            get => _mediaId;
            set
            {
                // SetProperty returning false means the value did not change, so no validation is
                // started and no second notification is raised.
                if (!Notifier.SetProperty(ref _mediaId, value)) return;

                ValidateThrottled();
                OnPropertyChanged();
            }
        }

        public string? Error
        {
            get => _error;
            set
            {
                if (!Notifier.SetProperty(ref _error, value)) return;

                // HasError is computed from Error, so it needs its own change notification every
                // time Error changes; the same holds for HasMessage and HasIdPreview below.
                OnPropertyChanged(nameof(HasError));
                OnPropertyChanged();
            }
        }

        public string? Message
        {
            get => _message;
            set
            {
                if (!Notifier.SetProperty(ref _message, value)) return;

                OnPropertyChanged(nameof(HasMessage));
                OnPropertyChanged();
            }
        }

        public string? IdPreview
        {
            get => _idPreview;
            set
            {
                if (!Notifier.SetProperty(ref _idPreview, value)) return;

                OnPropertyChanged(nameof(HasIdPreview));
                OnPropertyChanged();
            }
        }

        public bool IsValid
        {
            get => _isValid;
            set => Notifier.SetProperty(ref _isValid, value);
        }

        public Options<string> NameFormats { get; } = new Options<string>();

        public Options<ScriptSplitMethod> SplitMethods { get; } = new Options<ScriptSplitMethod>();

        public bool HasError => !string.IsNullOrEmpty(Error);

        public bool HasIdPreview => !string.IsNullOrEmpty(IdPreview);

        public bool HasMessage => !string.IsNullOrEmpty(Message);

        public Option<string>? SelectedNameFormat
        {
            get => _selectedNameFormat;
            set => Notifier.SetProperty(ref _selectedNameFormat, value);
        }

        public string? SelectedNameFormatText
        {
            get => _selectedNameFormatText;
            set => Notifier.SetProperty(ref _selectedNameFormatText, value);
        }

        public Option<ScriptSplitMethod>? SelectedSplitMethod
        {
            get => _selectedSplitMethod;
            set
            {
                if (!Notifier.SetProperty(ref _selectedSplitMethod, value)) return;

                ValidateThrottled();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Typed text takes priority over the selected option, so a custom format the user types
        /// wins even while a list entry is still selected.
        /// </summary>
        public string? NameFormat => SelectedNameFormatText ?? SelectedNameFormat?.Value;

        /// <summary>
        /// With nothing selected this falls back to ScriptSplitMethod.Default rather than returning
        /// null.
        /// </summary>
        public ScriptSplitMethod SplitMethod => SelectedSplitMethod?.Value ?? ScriptSplitMethod.Default;

        public string? BeginMediaId => MediaId;

        #region Load/Save Settings

        protected override void OnViewAppearing()
        {
            base.OnViewAppearing();
            // Source is checked here because validation and the generated count both depend on it.
            Guard.IsNotNull(Source, nameof(Source), LogLevel.Error);
            LoadSettings();
        }

        private void LoadSettings()
        {
            var settings = TranscriptToolkit.Settings;

            // Split methods

            var splitMethods = new Option<ScriptSplitMethod>[]
            {
                Option.Create("Separate all designations", ScriptSplitMethod.SplitAll, false),
                Option.Create("Separate on auto-advance setting", ScriptSplitMethod.SplitOnAutoAdvance, false),
            }.AsReadOnlyArray();
            SplitMethods.SetItems(splitMethods);
            // If the stored method matches neither option, the first option (SplitAll) is
            // selected.
            SelectedSplitMethod = splitMethods.FirstOrDefault(m => m.Value == settings.DesignationScriptSplitMethod) ?? splitMethods[0];

            // Name formats

            var nameFormats = settings.DesignationScriptSplitNameFormats.ToList();
            // Stored formats are matched ignoring case, so a stored value that differs from a list
            // entry only in case still selects that entry.
            var selectedNameFormat = nameFormats.FirstOrDefault(f => string.Equals(f?.Value, settings.DesignationScriptSplitNameFormat, StringComparison.OrdinalIgnoreCase));

            // A stored format that is not in the list is added as an extra option so it can still
            // be shown as selected; a null stored format becomes an empty option.
            if (selectedNameFormat is null)
            {
                selectedNameFormat = Option.Create(settings.DesignationScriptSplitNameFormat ?? string.Empty);
                nameFormats.Add(selectedNameFormat);
            }

            SelectedNameFormat = selectedNameFormat;
            NameFormats.SetItems(nameFormats.AsReadOnlyArray());
        }

        private void SaveSettings()
        {
            var settings = TranscriptToolkit.Settings;
            // Null selections keep the existing settings instead of clearing them.
            settings.DesignationScriptSplitMethod = SelectedSplitMethod?.Value ?? settings.DesignationScriptSplitMethod;
            settings.DesignationScriptSplitNameFormat = SelectedNameFormatText ?? SelectedNameFormat?.Value ?? settings.DesignationScriptSplitNameFormat;
        }

        #endregion Load/Save Settings

        #region Validation

        /// <summary>
        /// A full, unthrottled validation runs here, so a throttled run that is still pending
        /// cannot leave stale results when the dialog is confirmed.
        /// </summary>
        protected override async Task<bool> ValidateYesResult()
        {
            if (!await base.ValidateYesResult()) return false;

            await Validate();
            if (HasError) return false;

            return true;
        }

        /// <summary>
        /// Settings are written before the base handling of the confirmed result.
        /// </summary>
        protected override async Task OnYesResult()
        {
            SaveSettings();
            await base.OnYesResult();
        }

        private void ValidateThrottled()
        {
            // IsValid is cleared at once so the dialog is never reported valid while a newer
            // validation is still waiting; faults from the throttled task are logged.
            IsValid = false;
            Notifier.InvokeThrottled(Validate, millisecondsRepeatingTask: 500).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        private async Task Validate()
        {
            var id = BarcodeHelper.CleanBarcode(MediaId);

            // All outputs are reset first, and a progress message is shown while the repository is
            // queried.
            IdPreview = null;
            Message = "Checking media IDs...";
            Error = null;
            IsValid = false;

            // A null cleaned ID is treated the same as a malformed one.
            if (id is null || !BarcodeHelper.IsValidId(id))
            {
                Message = null;
                Error = "Invalid media ID.";
                return;
            }

            var splitMethod = SelectedSplitMethod?.Value;
            if (splitMethod is null)
            {
                Message = null;
                Error = "No split method specified.";
                return;
            }

            if (Source is null || Source.ChildCount == 0)
            {
                Message = null;
                Error = "Nothing to split.";
                return;
            }

            // The read-only repository is disposed on every exit path, including the conflict
            // return inside the loop.
            using (var repo = await CaseContext.Repository.OpenRead())
            {
                // Predict generation results

                int genCount = Source.ChildCount;
                // For auto-advance splitting, each child that is not auto-advance counts as one
                // list. Example: children A(auto), B, C(auto), D give 2. If the last child is
                // auto-advance, one more list is counted, so A, B(auto) gives 1 + 1 = 2.
                if (splitMethod == ScriptSplitMethod.SplitOnAutoAdvance)
                {
                    await Source.LoadChildren(repo);
                    genCount = Source.Children.ReadOnly.Count(c => !c.GetAttributes().IsAutoAdvance);

                    var lastChild = Source.Children.ReadOnly.LastOrDefault();
                    if (lastChild?.GetAttributes().IsAutoAdvance is true)
                    {
                        genCount++; // nothing will follow the last auto-advance for the final designation
                    }
                }

                // If the ID has no trailing integer, the whole ID is the prefix and numbering
                // starts at 1, so "MED" yields MED1, MED2 and so on.
                string id_prefix = id, id_temp;
                long id_num = 1, id_temp_num;

                if (BarcodeHelper.TryGetLastInteger(id, out id_temp, out id_temp_num))
                {
                    id_prefix = id_temp;
                    id_num = id_temp_num;
                }

                // Check ID availability for generated entries

                var filter = new RecordRange(new L1BarcodeBeginsWithFilter(id_prefix));
                // A single query fetches every medium whose barcode begins with the prefix; each
                // generated ID is then compared in memory using IdComparer.Default.
                var existingMedia = await repo.Select<IL1Media>(filter);
                var testIds = new List<string>();

                // Validation stops at the first generated ID that already exists, leaving IsValid
                // false.
                for (int i = 0; i < genCount; i++)
                {
                    id = $"{id_prefix}{id_num + i}";

                    if (existingMedia.FirstOrDefault(m => IdComparer.Default.Equals(m.Id, id)) is not null)
                    {
                        Error = "The entered starting ID conflicts with existing media.";
                        Message = null;
                        return;
                    }

                    // Indices 0, 1 and genCount - 1 are kept. For genCount 1 only index 0 is kept,
                    // because it is also the last; for genCount 5, indices 0, 1 and 4 are kept.
                    if (i < 2 || i == genCount - 1)
                    {
                        // Save first two and last ids for preview
                        testIds.Add(id);
                    }
                }

                // With more than three IDs, the middle ones are elided. Example: a prefix and
                // number giving MED7, with genCount 5, shows "MED7, MED8, ... MED11". With three
                // or fewer, every kept ID is listed.
                if (genCount > 3)
                {
                    IdPreview = $"{string.Join(", ", testIds.Take(2))}, ... {testIds.Last()}";
                }
                else
                {
                    IdPreview = string.Join(", ", testIds);
                }

                Message = $"{genCount} new designation {"list".ToQuantity(genCount)} will be created";
                Error = null;
                // This is the only place IsValid becomes true, so it is reached only after the
                // whole ID range has been checked without a conflict.
                IsValid = true;
            }
        }

        #endregion Validation

        #region Fields

        private string? _mediaId;
        private string? _idPreview;
        private string? _error;
        private string? _message;
        private string? _selectedNameFormatText;
        private Option<string>? _selectedNameFormat;
        private Option<ScriptSplitMethod>? _selectedSplitMethod;
        private bool _isValid;

        #endregion Fields
    }
}
