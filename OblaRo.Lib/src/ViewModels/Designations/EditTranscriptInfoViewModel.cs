/*
 * Holds the transcript details entered in a dialog, in one of two modes. A deposition needs the
 * deponent's first and last names plus a date, and a non-deposition transcript needs a transcript
 * name. The user types DateText, which is parsed into Date, and Date in turn sets DatePreview. The
 * Deposition* and NonDepoTranscript* properties expose the shared date text and preview only to
 * the field for the current mode. Each setter re-raises the derived validity and preview
 * properties that read it, and confirmation is blocked until IsValid is true.
 */
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Transcripts;
using OblaRo.Views;

using System;
using OblaRo.ViewModels;

using Autofac;

using AsyncTask = System.Threading.Tasks.Task;

namespace OblaRo.ViewModels.Designations
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IEditTranscriptInfoViewModel))]
    public class EditTranscriptInfoViewModel : DialogViewModelBase, IEditTranscriptInfoViewModel
    {
        #region Constructor

        public EditTranscriptInfoViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
        {
            DisplayName = "Transcript Information";
            YesOkCaption = "OK";
            // Starts in the same preview state the Date setter uses for blank date text.
            DatePreview = "(optional)";
        }
        #endregion

        #region Protected Methods
        protected override async System.Threading.Tasks.Task<bool> ValidateYesResult()
        {
            // The base validation runs first, and only then is IsValid consulted.
            if (!await base.ValidateYesResult())
            {
                return false;
            }

            return IsValid;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Always true in non-deposition mode, otherwise both names must be non-blank.
        /// </summary>
        public bool HasValidDeponentName => IsNonDepoTranscript || (!string.IsNullOrWhiteSpace(DeponentFirstName) && !string.IsNullOrWhiteSpace(DeponentLastName));

        /// <summary>
        /// Date is nullable, and null compares unequal to DateTime.MinValue, so a missing date
        /// counts as valid here, in line with the "(optional)" preview.
        /// </summary>
        public bool HasValidDepositionDate => IsNonDepoTranscript || Date != DateTime.MinValue;


        public bool HasValidNonDepoTranscriptName => !IsNonDepoTranscript || (!string.IsNullOrWhiteSpace(NonDepoTranscriptName));
        public bool HasValidNonDepoTranscriptDate => !IsNonDepoTranscript || Date != DateTime.MinValue;

        /// <summary>
        /// In deposition mode both the name and the date must pass, and in non-deposition mode only
        /// the transcript name is checked.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (!IsNonDepoTranscript)
                {
                    return HasValidDeponentName && HasValidDepositionDate;
                }

                return HasValidNonDepoTranscriptName;
            }
        }

        private bool _isNonDepoTranscript;

        public bool IsNonDepoTranscript
        {
            get => _isNonDepoTranscript;
            set
            {
                if (!Notifier.SetProperty(ref _isNonDepoTranscript, value, out _, true))
                {
                    return;
                }

                // Switching into non-deposition mode with no transcript name fills one in from the
                // deponent's name, with the last name first. If both names are blank it uses
                // "Other Transcript". Switching back does not clear it.
                if (value && string.IsNullOrWhiteSpace(NonDepoTranscriptName))
                {
                    var firstLastName = TranscriptToolkit.JoinName(DeponentFirstName, DeponentLastName, lastBeforeFirst: true);

                    if (string.IsNullOrWhiteSpace(firstLastName))
                    {
                        firstLastName = "Other Transcript";
                    }

                    NonDepoTranscriptName = firstLastName;
                }

                // Every property below reads IsNonDepoTranscript, so each must be re-raised when
                // the mode flips.
                OnPropertyChanged(nameof(HasValidDeponentName));
                OnPropertyChanged(nameof(HasValidNonDepoTranscriptName));
                OnPropertyChanged(nameof(HasValidDepositionDate));
                OnPropertyChanged(nameof(HasValidNonDepoTranscriptDate));
                OnPropertyChanged(nameof(DepositionDatePreview));
                OnPropertyChanged(nameof(NonDepoTranscriptDatePreview));
                OnPropertyChanged(nameof(DepositionDateText));
                OnPropertyChanged(nameof(NonDepoTranscriptDateText));
                OnPropertyChanged(nameof(IsValid));
                OnPropertyChanged(nameof(IsNonDepoTranscript));
            }
        }

        private string _path;

        public string Path
        {
            get => _path;
            set => Notifier.SetProperty(ref _path, value);
        }

        private bool _canEditFormat;

        public bool CanEditFormat
        {
            get => _canEditFormat;
            set => Notifier.SetProperty(ref _canEditFormat, value);
        }

        private int _linesPerPage;

        public int LinesPerPage
        {
            get => _linesPerPage;
            set => Notifier.SetProperty(ref _linesPerPage, value);
        }

        private int _maxLineLength;

        public int MaxLineLength
        {
            get => _maxLineLength;
            set => Notifier.SetProperty(ref _maxLineLength, value);
        }

        private string _deponentFirstName;

        public string DeponentFirstName
        {
            get => _deponentFirstName;
            set
            {
                if (!Notifier.SetProperty(ref _deponentFirstName, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(HasValidDeponentName));
                OnPropertyChanged(nameof(IsValid));
                OnPropertyChanged(nameof(DeponentFirstName));
            }
        }

        private string _deponentLastName;

        public string DeponentLastName
        {
            get => _deponentLastName;
            set
            {
                if (!Notifier.SetProperty(ref _deponentLastName, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(HasValidDeponentName));
                OnPropertyChanged(nameof(IsValid));
                OnPropertyChanged(nameof(DeponentLastName));
            }
        }

        private string _nonDepoTranscriptName;

        public string NonDepoTranscriptName
        {
            get => _nonDepoTranscriptName;
            set
            {
                if (!Notifier.SetProperty(ref _nonDepoTranscriptName, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(HasValidNonDepoTranscriptName));
                OnPropertyChanged(nameof(IsValid));  
                OnPropertyChanged(nameof(NonDepoTranscriptName));            
            }
        }

        private string _dateText;

        public string DateText
        {
            get => _dateText;
            set
            { 
                if (!Notifier.SetProperty(ref _dateText, value))
                {
                    return;
                }

                // Text that cannot be parsed sets Date to null. The Date setter then shows "No
                // date" for non-blank text such as "abc", or "(optional)" once the text is
                // cleared.
                if (TranscriptToolkit.TryParseTranscriptDate(value, out var date))
                {
                    Date = date;
                }
                else
                {
                    Date = null;
                }

                OnPropertyChanged(nameof(HasValidDepositionDate));
                OnPropertyChanged(nameof(HasValidNonDepoTranscriptDate));
                OnPropertyChanged(nameof(IsValid));
                OnPropertyChanged(nameof(DateText));
            }
        }

        private string _datePreview;

        public string DatePreview
        {
            get => _datePreview;
            set
            {
                if (!Notifier.SetProperty(ref _datePreview, value, out _, true))
                {
                    return;
                }

                OnPropertyChanged(nameof(DepositionDatePreview));
                OnPropertyChanged(nameof(NonDepoTranscriptDatePreview));
                OnPropertyChanged(nameof(DatePreview));
            }
        }

        private DateTime? _date;

        public DateTime? Date
        {
            get => _date;
            set
            {
                // The preview is updated before the equality check, so it still changes when Date
                // stays null across edits, for example when clearing text that was already
                // unparseable.
                if (value == null)
                {
                    if (string.IsNullOrWhiteSpace(DateText))
                    {
                        DatePreview = "(optional)";
                    }
                    else
                    {
                        DatePreview = "No date";
                    }
                }

                if (!Notifier.SetProperty(ref _date, value, out _, true))
                {
                    return;
                }

                if (value != null)
                { 
                    // When a date arrives with no text, DateText is filled in from it. This
                    // re-enters the DateText setter, which parses that text and assigns Date once
                    // more.
                    if (string.IsNullOrWhiteSpace(DateText))
                    {
                        DateText = value.ToTranscriptDateTimeString();
                    }
                    
                    DatePreview = value.ToTranscriptDateTimeString();
                }

                OnPropertyChanged(nameof(DepositionDatePreview));
                OnPropertyChanged(nameof(NonDepoTranscriptDatePreview));
                OnPropertyChanged(nameof(Date));
            }
        }

        /// <summary>
        /// The preview appears only in the current mode's field and only while the date check
        /// passes, otherwise it is null.
        /// </summary>
        public string DepositionDatePreview => !IsNonDepoTranscript && HasValidDepositionDate ? DatePreview : null;
        public string NonDepoTranscriptDatePreview => IsNonDepoTranscript && HasValidNonDepoTranscriptDate ? DatePreview : null;   
        
        /// <summary>
        /// In non-deposition mode writes are ignored, so a binding on the hidden field cannot
        /// overwrite the shared DateText.
        /// </summary>
        public string DepositionDateText
        {
            get => !IsNonDepoTranscript ? DateText : null;
            set
            {
                if (!IsNonDepoTranscript)
                {
                    DateText = value;
                }
            }
        }


        /// <summary>
        /// Mirror of DepositionDateText: it is readable and writable only in non-deposition mode.
        /// </summary>
        public string NonDepoTranscriptDateText
        {
            get => IsNonDepoTranscript ? DateText : null;
            set
            {
                if (IsNonDepoTranscript)
                {
                    DateText = value;
                }
            }
        }

        #endregion
    }
}
