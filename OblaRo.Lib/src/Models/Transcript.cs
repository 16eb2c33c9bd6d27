using OblaRo.Collections;
using OblaRo.Data;

namespace OblaRo.Models
{
    /// <summary>
    /// The transcript of a deposition (its L1Id): who was deposed and when, the page-lines it
    /// spans, and the file that holds its lines. The lines and sync history are read from that
    /// file; the rest is stored in the Transcripts table.
    /// </summary>
    public class Transcript : Record<Transcript>, IRecordWithFile
    {
        private int _autoId;
        private int _l1Id;
        private string _filename;
        private string _deponent;
        private DateTime? _date;
        private int _linesPerPage = Constants.TranscriptLinesPerPageDefault;
        private int _firstPgLn;
        private int _lastPgLn;
        private TranscriptSyncInfo? _syncInfo;
        private IReadOnlyList<TranscriptSyncInfo>? _syncHistory;

        public Transcript(IDataContext dataContext)
            : base(dataContext)
        {
            // New transcripts get a temporary key so they can be told apart before they are stored.
            AutoId = Record.GetNextPhantomPrimaryKey();
        }

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            // The columns of the Transcripts table.
            fields.ForType<Transcript>()
                .Add<int>("AutoId", r => r.AutoId, (r, v) => r.AutoId = v, DataKeyField.PrimaryKey)
                .Add<int>("L1Id", r => r.L1Id, (r, v) => r.L1Id = v)
                .Add<string>("Filename", r => r.Filename, (r, v) => r.Filename = v)
                .Add<int>("FirstPGLN", r => r._firstPgLn, (r, v) => r.SetPgLns(v, r._lastPgLn))
                .Add<int>("LastPGLN", r => r._lastPgLn, (r, v) => r.SetPgLns(r._firstPgLn, v))
                .Add<string>("Deponent", r => r.Deponent, (r, v) => r.Deponent = v)
                .Add<DateTime?>("DepositionDate", r => r.Date, (r, v) => r.Date = v)
                .Add<int>("LinesPerPage", r => r.LinesPerPage, (r, v) => r.LinesPerPage = v);
        }

        public override void CopyTo(Transcript destination, bool doNotSetPrimaryKey, bool deepCopy)
        {
            base.CopyTo(destination, doNotSetPrimaryKey, deepCopy);

            // The lines and sync history come from the transcript file, not from stored fields.
            destination.SyncInfo = deepCopy ? SyncInfo?.Clone(true) : SyncInfo;
            destination.SyncHistory = deepCopy ? SyncHistory?.Select(h => h.Clone(true)).ToArray() : SyncHistory;
            IReadOnlyArray<TranscriptLine> lines = deepCopy ? Lines.ReadOnly.Select(l => l.Clone(true)).ToArray().AsReadOnlyArray() : Lines.ReadOnly;
            destination.Lines.SetItems(lines);
        }

        public override int PrimaryKey
        {
            get => AutoId;
            set => AutoId = value;
        }

        public int AutoId
        {
            get => _autoId;
            set
            {
                if (!Notifier.SetProperty(ref _autoId, value, out _, true, nameof(AutoId)))
                    return;
                SetDirty();
                OnPropertyChanged(nameof(AutoId));
            }
        }

        /// <summary>
        /// The primary key of the deposition that owns the transcript.
        /// </summary>
        public int L1Id
        {
            get => _l1Id;
            set
            {
                if (!Notifier.SetProperty(ref _l1Id, value, out _, true, nameof(L1Id)))
                    return;
                SetDirty();
                OnPropertyChanged(nameof(L1Id));
            }
        }

        public string Filename
        {
            get => _filename;
            set
            {
                if (!Notifier.SetProperty(ref _filename, value, out _, true, nameof(Filename)))
                    return;
                SetDirty();
                OnPropertyChanged(nameof(Filename));
            }
        }

        /// <summary>
        /// The deposed person's name.
        /// </summary>
        public string Deponent
        {
            get => _deponent;
            set
            {
                if (!Notifier.SetProperty(ref _deponent, value, out _, true, nameof(Deponent)))
                    return;
                SetDirty();
                OnPropertyChanged(nameof(Deponent));
            }
        }

        /// <summary>
        /// Date and time of the deposition; null when unknown.
        /// </summary>
        public DateTime? Date
        {
            get => _date;
            set
            {
                if (!Notifier.SetProperty(ref _date, value, out _, true, nameof(Date)))
                    return;
                SetDirty();
                OnPropertyChanged(nameof(Date));
            }
        }

        public int LinesPerPage
        {
            get => _linesPerPage;
            set
            {
                if (!Notifier.SetProperty(ref _linesPerPage, value, out _, true, nameof(LinesPerPage)))
                    return;
                SetDirty();
                OnPropertyChanged(nameof(LinesPerPage));
            }
        }

        /// <summary>
        /// From the first to the last line of the transcript; Empty while either is unset.
        /// </summary>
        public PageLineRange PageLineRange
        {
            get => _firstPgLn == 0 || _lastPgLn == 0 ? PageLineRange.Empty : new PageLineRange(_firstPgLn, _lastPgLn);
            set => SetPgLns(value.IsEmpty ? 0 : value.BeginPgLn, value.IsEmpty ? 0 : value.EndPgLn);
        }

        private void SetPgLns(int firstPgLn, int lastPgLn)
        {
            if (_firstPgLn == firstPgLn && _lastPgLn == lastPgLn)
                return;

            _firstPgLn = firstPgLn;
            _lastPgLn = lastPgLn;
            SetDirty();
            OnPropertyChanged(nameof(PageLineRange));
        }

        /// <summary>
        /// The last sync run, as kept in the transcript file.
        /// </summary>
        public TranscriptSyncInfo? SyncInfo
        {
            get => _syncInfo;
            set => Notifier.SetProperty(ref _syncInfo, value);
        }

        /// <summary>
        /// Earlier sync runs, as kept in the transcript file; null until read.
        /// </summary>
        public IReadOnlyList<TranscriptSyncInfo>? SyncHistory
        {
            get => _syncHistory;
            set => Notifier.SetProperty(ref _syncHistory, value);
        }

        /// <summary>
        /// The lines, in transcript order; empty until the transcript file is read.
        /// </summary>
        public ObservableList<TranscriptLine> Lines { get; } = new();

        public bool OwnsFile => true;

        public bool FileExists => DataContext.FileManager.IsFile(GetAbsoluteFilePath());

        /// <summary>
        /// Each transcript has a folder of its own, named after its file and deposition: the file
        /// "Smith 2020-05-01.xml" of deposition 7 lies in "Smith 2020-05-01 (7)".
        /// </summary>
        public string GetRelativeFolderPath() => Path.GetFileNameWithoutExtension(Filename) + " (" + L1Id + ")";

        public string GetRelativeFilePath() => Path.Combine(GetRelativeFolderPath(), Filename);

        public string GetAbsoluteFolderPath() => DataContext.GetAbsoluteFolderPath(this);

        public string GetAbsoluteFilePath() => DataContext.GetAbsoluteFilePath(this);

        /// <summary>
        /// Names the file after the deponent and the date, such as "Smith, Jo 2020-05-01.xml", when
        /// it has no name yet.
        /// </summary>
        public void SetDefaultFilename()
        {
            if (!string.IsNullOrWhiteSpace(Filename))
                return;

            var name = ((Deponent ?? string.Empty) + " " + (Date?.ToString("yyyy-MM-dd") ?? string.Empty)).Trim();
            if (name.Length == 0)
                name = nameof(Transcript) + " " + L1Id;

            var invalid = Path.GetInvalidFileNameChars();
            Filename = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()) + ".xml";
        }

        public override string ToString() => (Deponent + " " + Date?.ToString("yyyy-MM-dd")).Trim();
    }
}
