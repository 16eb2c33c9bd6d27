/*
 * Dialog view model for editing a transcript's name and date, where one flag chooses between a
 * deposition, named by the deponent's first and last name, and a trial transcript with a single
 * name. Both kinds share one date and its text: DateText is parsed into Date, and the Deposition
 * and Trial date properties expose or accept it only for the matching kind. The validity
 * properties are computed on each read, so every setter raises change notices for the properties
 * that depend on it. The dialog's yes result is refused while IsValid is false.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Services;

namespace OblaRo.ViewModels.Designations
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IEditTranscriptNameDateViewModel))]
    public class EditTranscriptNameDateViewModel : DialogViewModelBase, IEditTranscriptNameDateViewModel
    {
        string _deponentFirstName;
        string _deponentLastName;
        string _trialTranscriptName;
        string _dateText;
        /// <summary>
        /// DateTime.MinValue marks a missing or rejected date; the validity checks treat that value
        /// as absent.
        /// </summary>
        DateTime _date;
        string _path;
        bool _isTrialTranscript;

        public EditTranscriptNameDateViewModel(IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            DisplayName = "Transcript Name and Date";
            YesOkCaption = "Save Changes";
        }

        /// <summary>
        /// Base validation runs first; if it passes, the current IsValid decides.
        /// </summary>
        protected override async Task<bool> ValidateYesResult()
        {
            if (!await base.ValidateYesResult())
                return false;
            return IsValid;
        }

        /// <summary>
        /// Each check passes for the kind it does not apply to, so IsValid only reflects the
        /// current kind: a trial transcript ignores the deponent names, and a deposition ignores
        /// the trial name.
        /// </summary>
        public bool HasValidDeponentName => IsTrialTranscript || (!string.IsNullOrWhiteSpace(DeponentFirstName) && !string.IsNullOrWhiteSpace(DeponentLastName));

        public bool HasValidDepositionDate => IsTrialTranscript || Date != DateTime.MinValue;
        public bool HasValidTrialTranscriptName => !IsTrialTranscript || !string.IsNullOrWhiteSpace(TrialTranscriptName);
        public bool HasValidTrialTranscriptDate => !IsTrialTranscript || Date != DateTime.MinValue;
        public bool IsValid => HasValidDeponentName && HasValidDepositionDate && HasValidTrialTranscriptName && HasValidTrialTranscriptDate;

        public bool IsTrialTranscript
        {
            get => _isTrialTranscript;
            set
            {
                // Nothing more runs when the value is unchanged.
                if (!Notifier.SetProperty(ref _isTrialTranscript, value))
                    return;
                // Switching to a trial transcript with a blank name fills one in from
                // NameHelper.JoinName of the deponent names, or "Trial Transcript" when that is
                // blank, so the name check can pass at once.
                if (value && string.IsNullOrWhiteSpace(TrialTranscriptName))
                {
                    var newName = NameHelper.JoinName(DeponentFirstName, DeponentLastName);
                    if (string.IsNullOrWhiteSpace(newName))
                        newName = "Trial Transcript";
                    TrialTranscriptName = newName;
                }
                // Every derived property depends on the kind, so all of them are announced,
                // including the per-kind date views, which switch between null and the shared
                // date.
                OnPropertyChanged(nameof(HasValidDeponentName));
                OnPropertyChanged(nameof(HasValidTrialTranscriptName));
                OnPropertyChanged(nameof(HasValidDepositionDate));
                OnPropertyChanged(nameof(HasValidTrialTranscriptDate));
                OnPropertyChanged(nameof(DepositionDate));
                OnPropertyChanged(nameof(TrialTranscriptDate));
                OnPropertyChanged(nameof(DepositionDateText));
                OnPropertyChanged(nameof(TrialTranscriptDateText));
                OnPropertyChanged(nameof(IsValid));
                OnPropertyChanged(nameof(IsTrialTranscript));
            }
        }

        public string Path
        {
            get => _path;
            set => Notifier.SetProperty(ref _path, value);
        }

        public string DeponentFirstName
        {
            get => _deponentFirstName;
            set
            {
                if (!Notifier.SetProperty(ref _deponentFirstName, value))
                    return;
                OnPropertyChanged(nameof(HasValidDeponentName));
                OnPropertyChanged(nameof(IsValid));
                OnPropertyChanged(nameof(DeponentFirstName));
            }
        }

        public string DeponentLastName
        {
            get => _deponentLastName;
            set
            {
                if (!Notifier.SetProperty(ref _deponentLastName, value))
                    return;
                OnPropertyChanged(nameof(HasValidDeponentName));
                OnPropertyChanged(nameof(IsValid));
                OnPropertyChanged(nameof(DeponentLastName));
            }
        }

        public string TrialTranscriptName
        {
            get => _trialTranscriptName;
            set
            {
                if (!Notifier.SetProperty(ref _trialTranscriptName, value))
                    return;
                OnPropertyChanged(nameof(HasValidTrialTranscriptName));
                OnPropertyChanged(nameof(IsValid));
                OnPropertyChanged(nameof(TrialTranscriptName));
            }
        }

        public string DateText
        {
            get => _dateText;
            set
            {
                if (!Notifier.SetProperty(ref _dateText, value))
                    return;

                // Only years from 1900 through the current year are accepted. For example,
                // "3/5/2150" parses but is out of range, so Date becomes DateTime.MinValue and
                // both date checks fail; parsing follows the current culture.
                if (DateTime.TryParse(DateText, out DateTime date) && date.Year >= 1900 && date.Year <= DateTime.Now.Year)
                    Date = date;
                else
                    Date = DateTime.MinValue;

                OnPropertyChanged(nameof(DepositionDateText));
                OnPropertyChanged(nameof(TrialTranscriptDateText));
                OnPropertyChanged(nameof(HasValidDepositionDate));
                OnPropertyChanged(nameof(HasValidTrialTranscriptDate));
                OnPropertyChanged(nameof(IsValid));
                OnPropertyChanged(nameof(DateText));
            }
        }

        public DateTime Date
        {
            get => _date;
            set
            {
                if (!Notifier.SetProperty(ref _date, value))
                    return;

                // A date set directly fills the text only when the text is blank, which keeps what
                // the user typed. For example, Date 2021-03-05 with empty text gives "3/5/2021",
                // which parses back to the same date, so the nested Date set returns early.
                if (value != DateTime.MinValue && string.IsNullOrWhiteSpace(DateText))
                    DateText = value.ToString(@"M/d/yyyy");

                OnPropertyChanged(nameof(DepositionDate));
                OnPropertyChanged(nameof(TrialTranscriptDate));
                OnPropertyChanged(nameof(Date));
            }
        }

        /// <summary>
        /// Each of these is null when the date is missing or belongs to the other kind, so a caller
        /// only sees the date for the kind being edited.
        /// </summary>
        public DateTime? DepositionDate => IsTrialTranscript || !HasValidDepositionDate ? (DateTime?)null : Date;
        public DateTime? TrialTranscriptDate => !IsTrialTranscript || !HasValidTrialTranscriptDate ? (DateTime?)null : Date;

        public string DepositionDateText
        {
            // Reads give null and writes are ignored unless the dialog is in deposition mode;
            // TrialTranscriptDateText below does the same for trial mode.
            get => IsTrialTranscript ? null : DateText;
            set
            {
                if (!IsTrialTranscript)
                    DateText = value;
            }
        }

        public string TrialTranscriptDateText
        {
            get => !IsTrialTranscript ? null : DateText;
            set
            {
                if (IsTrialTranscript)
                    DateText = value;
            }
        }
    }
}
