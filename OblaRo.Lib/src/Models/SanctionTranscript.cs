/*
 * Represents one transcript row keyed by Index. The row holds a person's name, a media group, a
 * date, a page span and a lines-per-page count. It also owns two child lists, Mpeg records and
 * page lines, which are serialized as list fields. Scalar setters raise notifications through
 * Notifier. Date also notifies DateText, a string view that formats Date and parses edits back
 * into it. CopyTo extends the base copy by refilling the destination's child lists: each item is
 * cloned on a deep copy, and the same instances are shared otherwise.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Transcripts;

namespace OblaRo.Models;

public class SanctionTranscript : Record<SanctionTranscript>
{
    private int _index;
    private string _mediaGroup;
    private string _firstName;
    private string _lastName;
    private DateTime _date;
    private int _startPage;
    private int _endPage;
    private int _linesPerPage;
    private bool _complete;

    public SanctionTranscript(IDataContext dataContext)
      : base(dataContext)
    {
    }

    /// <summary>
    /// Get-only and created once, so CopyTo refills the existing list with SetItems instead of
    /// swapping in a new one.
    /// </summary>
    public ObservableList<SanctionTranscriptMpeg> Mpegs { get; } = new();
    public ObservableList<SanctionTranscriptPageLine> PageLines { get; } = new();

    public override void CopyTo(SanctionTranscript destination, bool doNotCopyPrimaryKey, bool deepCopy)
    {
        base.CopyTo(destination, doNotCopyPrimaryKey, deepCopy);
        // On a deep copy each Mpeg and page line is cloned, so the two transcripts do not share
        // child records. On a shallow copy the destination receives the very same instances.
        destination.Mpegs.SetItems(deepCopy ? Mpegs.SelectClonesToReadOnly(true) : Mpegs.ReadOnly, CancellationToken.None);
        destination.PageLines.SetItems(deepCopy ? PageLines.SelectClonesToReadOnly(true) : PageLines.ReadOnly, CancellationToken.None);
    }

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        fields.ForType<SanctionTranscript>()
            .Add("Index", r => r.Index, (r, v) => r.Index = v, DataKeyField.PrimaryKey)
            .Add("MediaGroup", r => r.MediaGroup, (r, v) => r.MediaGroup = v)
            .Add("FirstName", r => r.FirstName, (r, v) => r.FirstName = v)
            .Add("LastName", r => r.LastName, (r, v) => r.LastName = v)
            .Add("Date", r => r.Date, (r, v) => r.Date = v)
            .Add("StartPage", r => r.StartPage, (r, v) => r.StartPage = v)
            .Add("EndPage", r => r.EndPage, (r, v) => r.EndPage = v)
            .Add("LinesPerPage", r => r.LinesPerPage, (r, v) => r.LinesPerPage = v)
            .Add("Complete", r => r.Complete, (r, v) => r.Complete = v)
            .AddListField("Mpegs", r => r.Mpegs)
            .AddListField("PageLines", r => r.PageLines)
            ;
    }

    // Table key value //
    public int Index { get => _index; set => Notifier.SetProperty(ref _index, value); }

    public string MediaGroup { get => _mediaGroup; set => Notifier.SetProperty(ref _mediaGroup, value); }
    public string FirstName { get => _firstName; set => Notifier.SetProperty(ref _firstName, value); }
    public string LastName { get => _lastName; set => Notifier.SetProperty(ref _lastName, value); }
    public string DateText
    {
        // Formatted from Date on each read; DateText has no backing field of its own.
        get => Date.ToTranscriptDateString();
        set
        {
            // Text that fails to parse is ignored: Date keeps its value and no notification is
            // raised.
            if (TranscriptToolkit.TryParseTranscriptDate(value, out DateTime timestamp))
            {
                Date = timestamp;
            }
        }
    }
    public DateTime Date
    {
        get => _date;
        set
        {
            // Because DateText is derived from Date, it is notified alongside Date, and only when
            // the stored date actually changed.
            if (Notifier.SetProperty(ref _date, value, out DateTime oldDate))
            {
                OnPropertyChanged(nameof(DateText));
                OnPropertyChanged(nameof(Date));
            }
        }
    }
    public int StartPage { get => _startPage; set => Notifier.SetProperty(ref _startPage, value); }
    public int EndPage { get => _endPage; set => Notifier.SetProperty(ref _endPage, value); }
    public int LinesPerPage { get => _linesPerPage; set => Notifier.SetProperty(ref _linesPerPage, value); }

    public bool Complete { get => _complete; set => Notifier.SetProperty(ref _complete, value); }

    #region IModelBase

    /// <summary>
    /// Creates an Mpeg that shares this transcript's data context but does not add it to Mpegs; the
    /// caller has to do that.
    /// </summary>
    public SanctionTranscriptMpeg CreateMpeg() => new(DataContext);

    /// <summary>
    /// Index doubles as the primary key, so setting PrimaryKey goes through the Index setter and
    /// its notification.
    /// </summary>
    public override int PrimaryKey { get => Index; set => Index = value; }

    #endregion
}
