/*
 * Dialog that prepares document creation for a set of selected case records. Records must be set
 * before the view appears, because OnViewAppearing derives from them the media-ID summary, the
 * treatment handling options and the captions that tell notebooks from media. A Yes answer is
 * refused until NewDocumentID is set, and the refusal is reported through Error and HasError.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Properties;
using OblaRo.Settings;

namespace OblaRo.ViewModels
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ICreateDocumentViewModel))]
    public class CreateDocumentViewModel : DialogViewModelBase, ICreateDocumentViewModel
    {
        #region Fields

        private IReadOnlyArray<ICaseRecord> _records;
        private string _mediaIds;
        private string _mediaIdCaption;
        private string _error;
        private bool _hasNotebooks;
        private string _selectedRecordsCaption;
        private string _newDocumentID;
        private bool _areTreatmentsNewPages;
        private bool _areTeratmentsNewRecords;
        private bool _hasTreatments;
        private bool _areTreatmentsIgnored;
        #endregion

        #region Construction

        public CreateDocumentViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
        {
            DisplayName = "Create Documents";
        }

        #endregion

        #region Base Overrides

        protected override Task<bool> ValidateYesResult()
        {
            // Only a null ID is rejected here; an empty string passes on to the base check, which
            // always accepts.
            if(NewDocumentID == null)
            {
                Error = "You must enter a valid document ID.";
                return Task.FromResult(false);
            }

            return base.ValidateYesResult();
        }

        protected override async Task OnYesResult()
        {
            await base.OnYesResult();

            var createMediaBar = AppSettings.MediaBar;
        }

        protected override void OnViewAppearing()
        {
            base.OnViewAppearing();

            var createMediaBar = AppSettings.MediaBar;

            // media ids
            var records = Records;
            // At most five labels are listed and the rest are counted. Seven records give the
            // first five labels followed by ", and 2 more"; N0 adds group separators to large
            // counts.
            int count = 5;
            // A record's label is the barcode of the first matching media level, else the notebook
            // name, else an empty string.
            string ids = string.Join(", ", records.Take(count).Select(r => (r as IL1Media)?.Barcode ?? (r as IL2Media)?.Barcode ?? (r as IL3Media)?.Barcode ?? (r as Notebook)?.Name ?? string.Empty));
            if(records.Count > count) ids += $", and {records.Count - count:N0} more";
            MediaIds = ids;

            // treatments
            var treatments = records.SelectMany(r => r.FindRelations<Treatment>(RelationScope.CurrentAndDescendants)).ToList();
            // Treatments are gathered from each record and its descendants; when none are found
            // they are marked ignored, and the two handling flags keep their previous values.
            HasTreatments = treatments.Count > 0;
            AreTreatmentsIgnored = !HasTreatments;
            if(HasTreatments)
            {
                // When treatments are present, the default handling from the media registration
                // settings sets at most one of the two flags; any other setting leaves both false.
                var handling = AppSettings.MediaRegistration.DefaultCreateDocumentTreatmentHandling;
                AreTreatmentsNewRecords = handling == CreateDocumentTreatmentHandling.AsTreatmentRecords;
                AreTreatmentsNewPages = handling == CreateDocumentTreatmentHandling.FlattenedAsPages;
            }

            // notebooks
            var notebooks = records.ToReadOnlyWhereOfType<Notebook>() ?? ReadOnlyArray<Notebook>.Empty;
            // Compares the notebook count with the record count, so an empty record list also
            // counts as all notebooks.
            bool allAreNotebooks = notebooks.Count == records?.Count;
            bool anyAreMedia = !notebooks.Any(n => n.Attachment == null);
            HasNotebooks = !anyAreMedia;
            SelectedRecordsCaption = HasNotebooks ? "Exhibits in selected notebooks only" : "Selected exhibits only";
            // The caption is singular only when exactly one record is selected: one notebook gives
            // "Notebook", and three media records give "Media IDs".
            if(allAreNotebooks)      MediaIdCaption = (records?.Count == 1) ? ("Notebook"      ) : ("Notebooks");
            else if(anyAreMedia)     MediaIdCaption = (records?.Count == 1) ? ("Media ID"      ) : ("Media IDs");
            else                     MediaIdCaption = (                        "Media/Notebooks");
        }

        #endregion

        #region Properties

        /// <summary>
        /// Null when Records is null or holds no media record.
        /// </summary>
        public string FirstMediaId => Records?.OfType<IMediaRecord>().FirstOrDefault()?.Barcode;

        /// <summary>
        /// Barcode of the parent of the first child media record, or null when there is no such
        /// record or it has no parent.
        /// </summary>
        public string FirstParentMediaId => Records?.OfType<IChildMediaRecord>().FirstOrDefault()?.Parent?.Barcode;

        public string MediaIdCaption { get => _mediaIdCaption;
                                       set => Notifier.SetProperty(ref _mediaIdCaption, value);}

        public string MediaIds { get => _mediaIds;
                                 set => Notifier.SetProperty(ref _mediaIds, value);}

        public string SelectedRecordsCaption { get => _selectedRecordsCaption;
                                               set => Notifier.SetProperty(ref _selectedRecordsCaption, value);}

        public IReadOnlyArray<ICaseRecord> Records { get => _records;
                                                     set => Notifier.SetProperty(ref _records, value);}

        public string Error { get => _error;
                              set
                              {
                                  // When the value is unchanged nothing is raised; otherwise
                                  // HasError, which derives from Error, is announced along with
                                  // Error.
                                  if(!Notifier.SetProperty(ref _error, value, out _, true)) return;
                                  OnPropertyChanged(nameof(HasError));
                                  OnPropertyChanged(nameof(Error));
                              }}

        /// <summary>
        /// Whitespace-only text counts as no error.
        /// </summary>
        public bool HasError => string.IsNullOrWhiteSpace(Error) == false;

        public bool HasNotebooks { get => _hasNotebooks;
                                   set => Notifier.SetProperty(ref _hasNotebooks, value);}

        public string NewDocumentID { get => _newDocumentID;
                                      set => Notifier.SetProperty(ref _newDocumentID, value);}

        public bool AreTreatmentsNewPages { get => _areTreatmentsNewPages;
                                            set => Notifier.SetProperty(ref _areTreatmentsNewPages, value);}

        public bool AreTreatmentsNewRecords { get => _areTeratmentsNewRecords;
                                              set => Notifier.SetProperty(ref _areTeratmentsNewRecords, value);}

        public bool AreTreatmentsIgnored { get => _areTreatmentsIgnored;
                                           set => Notifier.SetProperty(ref _areTreatmentsIgnored, value);}

        public bool HasTreatments { get => _hasTreatments;
                                    set => Notifier.SetProperty(ref _hasTreatments, value);}

        #endregion
    }
}
