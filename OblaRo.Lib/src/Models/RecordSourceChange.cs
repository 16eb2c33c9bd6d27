/*
 * Models one logged change to a record source. Each change is a row keyed by AutoId that stores
 * which source and operation were involved, a BeginId to EndId range of affected ids, a parent id,
 * and who made the change and when. Every setter goes through Notifier.SetProperty so that changes
 * raise notifications. AutoId also reports primary-key changes to the base class and guards how
 * the key may move. FillSerializableFields maps each stored field by name. Activity and IdRange
 * hold no state of their own: they are rebuilt from the stored fields on every read.
 */
using OblaRo.Data;

namespace OblaRo.Models;

/// <summary>
/// Immutable snapshot of who performed an operation and when. RecordSourceChange.Activity builds a
/// fresh one from ChangedBy, Operation and ChangedOn on each read.
/// </summary>
public readonly struct RecordSourceActivity
{
    public RecordSourceActivity(int userId, RecordSourceOperation op, DateTime time)
    {
        UserId = userId;
        Operation = op;
        Time = time;
    }

    public int UserId { get; }
    public RecordSourceOperation Operation { get; }
    public DateTime Time { get; }
}

public class RecordSourceChange : Record<RecordSourceChange>
{
    private int _autoId;
    private RecordSourceLocation _source;
    private RecordSourceOperation _operation;
    private int _beginId;
    private int _endId;
    private int _parentId;
    private int _changedBy;
    private DateTime _changedOn;

    public RecordSourceChange(IDataContext dataContext)
        : base(dataContext)
    {
    }

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        // Source and Operation are stored as their int values and cast back on load, so
        // renumbering the enum members would change the meaning of rows already stored.
        fields.ForType<RecordSourceChange>()
            .Add("AutoId", r => r.AutoId, (r, v) => r.AutoId = v, DataKeyField.PrimaryKey)
            .Add("Source", r => (int)r.Source, (r, v) => r.Source = (RecordSourceLocation)v)
            .Add("Operation", r => (int)r.Operation, (r, v) => r.Operation = (RecordSourceOperation)v)
            .Add("BeginId", r => r.BeginId, (r, v) => r.BeginId = v)
            .Add("EndId", r => r.EndId, (r, v) => r.EndId = v)
            .Add("ParentId", r => r.ParentId, (r, v) => r.ParentId = v)
            .Add("ChangedBy", r => r.ChangedBy, (r, v) => r.ChangedBy = v)
            .Add("ChangedOn", r => r.ChangedOn, (r, v) => r.ChangedOn = v)
            ;
    }

    // Table key value //
    public int AutoId
    {
        get => _autoId;
        set
        {
            // The block runs only when SetProperty reports a change, and oldId receives the key
            // held before the assignment.
            if (Notifier.SetProperty(ref _autoId, value, out int oldId))
            {
                // The primary key value cannot be changed from an assigned value (oldId) to another assigned value (value),
                // or be unassigned after it has already been assigned (oldId, value = 0);
                Guard.IsTrue(value <= 0 || oldId <= 0, "isOrWasUnset");
                // For example, 0 to 15 passes the guard because oldId is 0, and so does 15 to 0
                // followed by a later 0 to 16. A direct 15 to 16 trips the guard. Both PrimaryKey
                // and AutoId are notified because PrimaryKey reads through to AutoId.
                OnPrimaryKeyChanged(value, oldId);
                OnPropertyChanged(nameof(PrimaryKey));
                OnPropertyChanged(nameof(AutoId));
            }
        }
    }

    public RecordSourceActivity Activity => new(ChangedBy, Operation, ChangedOn);
    /// <summary>
    /// Built from BeginId and EndId on each read, so it always reflects their current values.
    /// </summary>
    public RangeI IdRange => new(BeginId, EndId);

    public RecordSourceLocation Source { get => _source; set => Notifier.SetProperty(ref _source, value); }
    public RecordSourceOperation Operation { get => _operation; set => Notifier.SetProperty(ref _operation, value); }
    public int BeginId { get => _beginId; set => Notifier.SetProperty(ref _beginId, value); }
    public int EndId { get => _endId; set => Notifier.SetProperty(ref _endId, value); }
    public int ParentId { get => _parentId; set => Notifier.SetProperty(ref _parentId, value); }
    public int ChangedBy { get => _changedBy; set => Notifier.SetProperty(ref _changedBy, value); }
    public DateTime ChangedOn { get => _changedOn; set => Notifier.SetProperty(ref _changedOn, value); }

    #region IModelBase Properties

    /// <summary>
    /// Sealed so that derived types cannot separate the primary key from AutoId and its guard.
    /// </summary>
    public sealed override int PrimaryKey { get => AutoId; set => AutoId = value; }

    #endregion
}
