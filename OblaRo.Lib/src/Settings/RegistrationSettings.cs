/*
 * Holds the options used when registering media files: the delimiter used to split filenames,
 * several behaviour flags, and lists of file extensions for each kind of media. Every property
 * setter goes through Notifier.SetProperty. DelimiterText is a computed view over Delimiter and
 * CustomDelimiter, and the setters of both raise its change notification. SetDefaults fills in
 * starting values, CopyTo moves values into another instance through that instance's setters, and
 * IsEquivalent compares two instances property by property.
 */
using System;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Extensions;


namespace OblaRo.Settings
{
    public class RegistrationSettings : Settings<RegistrationSettings>
    {
        private string _customDelimiter;
        private RegistrationDelimiter _delimiter;
        private bool _filenamesAreBates;
        private bool _showAdvancedOptions;
        private bool _autoUpdateDocuments;
        private int _delimiterOccurrence;
        private bool _autoOffsetAudiovisualEditLists;
        private CreateDocumentTreatmentHandling _defaultCreateDocumentTreatmentHandling;
        private bool _combineFolderedMediaAsL1;

        /// <summary>
        /// Resets the flags, the delimiter choice and the image, video and audio extension lists,
        /// which take the static defaults declared at the end of the class. Delimiter is set to
        /// Space before CustomDelimiter, so the CustomDelimiter setter raises no DelimiterText
        /// notification here.
        /// </summary>
        public override void SetDefaults()
        {
            ShowAdvancedOptions = false;
            Delimiter = RegistrationDelimiter.Space;
            CustomDelimiter = "_";
            AutoUpdateDocuments = true;
            // DelimiterOccurrence starts at 1, and its setter accepts any int without a range
            // check.
            DelimiterOccurrence = 1;
            AutoOffsetAudiovisualEditLists = false;
            CombineFolderedMediaAsL1 = true;
            DefaultCreateDocumentTreatmentHandling = CreateDocumentTreatmentHandling.AsTreatmentRecords;
            ImageFileExtensions = DefaultImageFileExtensions;
            VideoFileExtensions = DefaultVideoFileExtensions;
            AudioFileExtensions = DefaultAudioFileExtensions;
            DefaultCreateDocumentTreatmentHandling = CreateDocumentTreatmentHandling.AsTreatmentRecords;
        }

        /// <summary>
        /// The tolerance argument is not used. The method returns false for any object that is not
        /// a RegistrationSettings, or at the first compared property that differs, and returns true
        /// only when every compared property matches.
        /// </summary>
        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (other is not RegistrationSettings other2)
            {
                return false;
            }

            if (other2.ShowAdvancedOptions != ShowAdvancedOptions)
                return false;
            if (other2.Delimiter != Delimiter)
                return false;
            if (other2.CustomDelimiter != CustomDelimiter)
                return false;
            if (other2.AutoUpdateDocuments != AutoUpdateDocuments)
                return false;
            if (other2.CombineFolderedMediaAsL1 != CombineFolderedMediaAsL1)
                return false;
            if (other2.FilenamesAreBates != FilenamesAreBates)
                return false;
            // The extension lists are compared through the OblaRo SequenceEqual extension, with
            // OrdinalIgnoreCase passed as the string comparison.
            if (!other2.ImageFileExtensions.SequenceEqual(ImageFileExtensions, true, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!other2.VideoFileExtensions.SequenceEqual(VideoFileExtensions, true, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!other2.AudioFileExtensions.SequenceEqual(AudioFileExtensions, true, StringComparison.OrdinalIgnoreCase))
                return false;
            if (other2.DelimiterOccurrence != DelimiterOccurrence)
                return false;
            if (other2.AutoOffsetAudiovisualEditLists != AutoOffsetAudiovisualEditLists)
                return false;
            if (other2.DefaultCreateDocumentTreatmentHandling != DefaultCreateDocumentTreatmentHandling)
                return false;

            return true;
        }

        /// <summary>
        /// Copies by assigning each destination property, so the destination's own setters run, and
        /// deepCopy is not consulted. CustomDelimiter is copied before Delimiter, so when the
        /// copied delimiter is Custom, the Delimiter setter raises DelimiterText only after both
        /// values are in place.
        /// </summary>
        public override void CopyTo(RegistrationSettings destination, bool deepCopy = false)
        {
            destination.AudioFileExtensions = AudioFileExtensions;
            destination.VideoFileExtensions = VideoFileExtensions;
            destination.ImageFileExtensions = ImageFileExtensions;
            destination.PdfFileExtensions = PdfFileExtensions;
            destination.SvgFileExtensions = SvgFileExtensions;
            destination.DepositionFileExtensions = DepositionFileExtensions;
            destination.TextFileExtensions = TextFileExtensions;
            destination.CustomDelimiter = CustomDelimiter;
            destination.CombineFolderedMediaAsL1 = CombineFolderedMediaAsL1;
            destination.Delimiter = Delimiter;
            destination.FilenamesAreBates = FilenamesAreBates;
            destination.ShowAdvancedOptions = ShowAdvancedOptions;
            destination.AutoUpdateDocuments = AutoUpdateDocuments;
            destination.DelimiterOccurrence = DelimiterOccurrence;
            destination.AutoOffsetAudiovisualEditLists = AutoOffsetAudiovisualEditLists;
            destination.DefaultCreateDocumentTreatmentHandling = DefaultCreateDocumentTreatmentHandling;
        }

        public bool ShowAdvancedOptions
        {
            get => _showAdvancedOptions;
            set => Notifier.SetProperty(ref _showAdvancedOptions, value);
        }
        
        public string CustomDelimiter
        {
            get => _customDelimiter;
            set
            {
                // DelimiterText reads CustomDelimiter only when the delimiter is Custom, so only
                // then can its value have changed.
                Notifier.SetProperty(ref _customDelimiter, value);
                if(Delimiter == RegistrationDelimiter.Custom)
                    OnPropertyChanged(nameof(DelimiterText));
            }
        }

        public RegistrationDelimiter Delimiter
        {
            get => _delimiter;
            set
            {
                Notifier.SetProperty(ref _delimiter, value);
                // Raised on every assignment, whatever SetProperty did, because any delimiter
                // change can alter the text.
                OnPropertyChanged(nameof(DelimiterText));
            }
        }

        /// <summary>
        /// Two-way text form of the delimiter, mapping None, Hyphen and Space to fixed strings and
        /// Custom to CustomDelimiter.
        /// </summary>
        public string DelimiterText
        {
            get
            {
                string text;
                switch (Delimiter)
                {
                    case RegistrationDelimiter.None:
                        text = "";
                        break;
                    case RegistrationDelimiter.Hyphen:
                        text = "-";
                        break;
                    case RegistrationDelimiter.Custom:
                        // A Custom delimiter with a null CustomDelimiter reads as "_".
                        text = CustomDelimiter ?? "_";
                        break;
                    // Covers Space and any other enum value, all of which read as a single space.
                    default:
                        text = " ";
                        break;
                }
                return text;
            }
            set
            {
                // The three fixed strings select built-in delimiters. Any other string, including
                // "_", is stored as the custom delimiter. For example, setting "." gives
                // CustomDelimiter "." and Delimiter Custom, and DelimiterText then reads ".".
                switch (value)
                {
                    case "":
                        Delimiter = RegistrationDelimiter.None;
                        break;
                    case "-":
                        Delimiter = RegistrationDelimiter.Hyphen;
                        break;
                    case " ":
                        Delimiter = RegistrationDelimiter.Space;
                        break;
                    // A null value matches no case and lands here, which gives CustomDelimiter
                    // null and Delimiter Custom, so the getter then returns "_".
                    default:
                        // CustomDelimiter is assigned before Delimiter so that the DelimiterText
                        // notification raised by the Delimiter setter sees the new custom text.
                        CustomDelimiter = value;
                        Delimiter = RegistrationDelimiter.Custom;
                        break;
                }
            }
        }

        public bool CombineFolderedMediaAsL1
        {
            get => _combineFolderedMediaAsL1;
            set => Notifier.SetProperty(ref _combineFolderedMediaAsL1, value);
        }

        public bool AutoOffsetAudiovisualEditLists
        {
            get => _autoOffsetAudiovisualEditLists;
            set => Notifier.SetProperty(ref _autoOffsetAudiovisualEditLists, value);
        }

        public int DelimiterOccurrence
        {
            get => _delimiterOccurrence;
            set => Notifier.SetProperty(ref _delimiterOccurrence, value);
        }

        public bool AutoUpdateDocuments
        {
            get => _autoUpdateDocuments;
            set => Notifier.SetProperty(ref _autoUpdateDocuments, value);
        }

        public bool FilenamesAreBates
        {
            get => _filenamesAreBates;
            set => Notifier.SetProperty(ref _filenamesAreBates, value);
        }

        public CreateDocumentTreatmentHandling DefaultCreateDocumentTreatmentHandling
        {
            get => _defaultCreateDocumentTreatmentHandling;
            set => Notifier.SetProperty(ref _defaultCreateDocumentTreatmentHandling, value);
        }

        /// <summary>
        /// Built anew from the current video and audio lists on every read, so it never holds a
        /// stale copy.
        /// </summary>
        public IReadOnlyArray<string> AudiovisualFileExtensions => ReadOnlyArray.Concat(VideoFileExtensions, AudioFileExtensions);


        /// <summary>
        /// Each extension list starts as an empty array, so it is non-null before SetDefaults runs,
        /// and IsEquivalent and AudiovisualFileExtensions can read it safely.
        /// </summary>
        private IReadOnlyArray<string> _audioFileExtensions = ReadOnlyArray<string>.Empty;
        public IReadOnlyArray<string> AudioFileExtensions
        {
            get => _audioFileExtensions;
            set => Notifier.SetProperty(ref _audioFileExtensions, value);
        }

        private IReadOnlyArray<string> _videoFileExtensions = ReadOnlyArray<string>.Empty;
        public IReadOnlyArray<string> VideoFileExtensions
        {
            get => _videoFileExtensions;
            set => Notifier.SetProperty(ref _videoFileExtensions, value);
        }

        private IReadOnlyArray<string> _imageFileExtensions = ReadOnlyArray<string>.Empty;
        public IReadOnlyArray<string> ImageFileExtensions
        {
            get => _imageFileExtensions;
            set => Notifier.SetProperty(ref _imageFileExtensions, value);
        }

        private IReadOnlyArray<string> _pdfFileExtensions = ReadOnlyArray<string>.Empty;
        public IReadOnlyArray<string> PdfFileExtensions
        {
            get => _pdfFileExtensions;
            set => Notifier.SetProperty(ref _pdfFileExtensions, value);
        }

        private IReadOnlyArray<string> _svgFileExtensions = ReadOnlyArray<string>.Empty;
        public IReadOnlyArray<string> SvgFileExtensions
        {
            get => _svgFileExtensions;
            set => Notifier.SetProperty(ref _svgFileExtensions, value);
        }

        private IReadOnlyArray<string> _depositionFileExtensions = ReadOnlyArray<string>.Empty;
        public IReadOnlyArray<string> DepositionFileExtensions
        {
            get => _depositionFileExtensions;
            set => Notifier.SetProperty(ref _depositionFileExtensions, value);
        }

        private IReadOnlyArray<string> _textFileExtensions = ReadOnlyArray<string>.Empty;
        public IReadOnlyArray<string> TextFileExtensions
        {
            get => _textFileExtensions;
            set => Notifier.SetProperty(ref _textFileExtensions, value);
        }


        /// <summary>
        /// Default entries are lower-case and have no leading dot.
        /// </summary>
        private static readonly IReadOnlyArray<string> DefaultImageFileExtensions = new[] { "bmp", "jif", "jfi", "jfif", "jpe", "jpeg", "jpg", "pcx", "png", "tif", "tiff" }.AsReadOnlyArray();
        private static readonly IReadOnlyArray<string> DefaultVideoFileExtensions = new [] { "asf", "avi", "divx", "flv", "gif", "mpeg", "mpeg1", "mpegts", "mpg", "m2t", "m2v", "mp4", "m4v", "mov", "mkv", "ts", "vob", "wmv", "webm", "wmv", "xvid" }.AsReadOnlyArray();
        /// <summary>
        /// "ts" appears in both the video and the audio defaults, so under the defaults
        /// AudiovisualFileExtensions receives it from both lists.
        /// </summary>
        private static readonly IReadOnlyArray<string> DefaultAudioFileExtensions = new [] { "aac", "ac3", "aif", "aiff", "amr", "mp3", "m4a", "ogg", "ts", "wav", "wma" }.AsReadOnlyArray();


    }
}
