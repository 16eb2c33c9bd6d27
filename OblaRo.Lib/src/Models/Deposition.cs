/*
 * A deposition media record that can hold one transcript, keeping the transcript's L1Id equal to
 * its own key and its Name equal to its Id. Setting a transcript rebinds the associated record,
 * primary-key changes update the transcript, and copying carries the transcript over. FormatId
 * builds an id string from a deponent's name and an optional date and time.
 */
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Transcripts;

namespace OblaRo.Models;

public class Deposition : AudiovisualBase<Deposition, DepositionAttributes,
    DepositionSegment>, IMediaRecordWithFile<IAudiovisualFile>, IHasTranscript
{
    public Deposition(IDataContext dataContext)
        : base(MediaType.Deposition, dataContext) => CanReorderChildren = false;

    public override string GetLabel(OblaRo.Settings.IMediaLabelSettings? labelSettings = null) => Id ?? string.Empty;

    /// <summary>
    /// Note: transcript must belong to same library as parent.
    /// </summary>
    Transcript? _transcript;
    public Transcript? Transcript
    {
        get => _transcript;
        set
        {
            // Stops when the value is unchanged; otherwise the old transcript is unbound before
            // the new one is bound.
            if (!Notifier.SetProperty(ref _transcript, value, out var previousValue))
                return;

            if (previousValue != null)
                UnbindAssociatedRecord(previousValue);
            if (value != null)
            {
                // With no AutoId above 0 the transcript's L1Id is left as is; OnPrimaryKeyChanged
                // sets it when the key changes.
                if (AutoId > 0)
                    value.L1Id = AutoId;
                BindAssociatedRecord(value);
            }
            OnPropertyChanged(nameof(Transcript));
        }
    }

    public override bool OwnsFile => false;

    protected override void OnPrimaryKeyChanged(int value, int previousValue)
    {
        base.OnPrimaryKeyChanged(value, previousValue);
        if (Transcript != null)
            Transcript.L1Id = value;
    }

    protected override void OnIdChanged(string? previousValue)
    {
        // Notifications are held while the base handling runs and Name is copied from Id.
        using var suspension = BeginNotifySuspensionScope();
        base.OnIdChanged(previousValue);
        Name = Id;
    }

    /// <returns>an unmodified copy of the ID, since deposition IDs
    /// do not prefix with L1 ID.</returns>
    protected override string? PrepareId(string? id) => id;

    public static string FormatId(string firstName, string lastName,
        string date, string? time = null)
    {
        var id = TranscriptToolkit.JoinName(firstName, lastName, true);
        // The minimum date string and a midnight time are treated as unset and left out.
        if (!string.IsNullOrWhiteSpace(date) && date != "0001-01-01")
            id += " " + date;
        if (!string.IsNullOrWhiteSpace(time) && time != "12:00 AM")
            id += " " + time;
        return id.Trim();
    }

    public Transcript CreateTranscript() => new(DataContext);

    public override void CopyTo(Deposition destination, bool doNotCopyPrimaryKey, bool deepCopy)
    {
        base.CopyTo(destination, doNotCopyPrimaryKey, deepCopy);
        var transcript = Transcript;
        // An existing destination transcript is updated in place; otherwise the destination
        // receives a clone.
        if (transcript is not null)
            if (destination.Transcript is Transcript destTranscript)
                transcript.CopyTo(destTranscript, deepCopy);
            else
                destination.Transcript = transcript.Clone();
    }

    /// <returns>true if the name was updated, otherwise false.</returns>
    public override bool SetDefaultName()
    {
        if (Transcript is not Transcript transcript)
            return false;

        // Joins the deponent and the transcript date string, trimmed so a missing part leaves no
        // stray space.
        var name = (transcript.Deponent
            + " " + transcript.Date.ToTranscriptDateString()).Trim();
        if (name == Name) return false;
        Name = name;
        return true;
    }
}
