/*
 * Stores one case activity entry: who acted, when, a type code and a polymorphic details object.
 * The entry is keyed by an auto-assigned integer that doubles as PrimaryKey. Property setters go
 * through Notifier.SetProperty, so change notification happens only when a value actually changes.
 */
using OblaRo.Collections;
using OblaRo.Data;

namespace OblaRo.Models;

/// <summary>
/// ActivityCode is persisted as the enum's integer value (Unspecified 0, CommandExecution 1,
/// through Error 6). Reordering or inserting members would change the meaning of rows already
/// stored.
/// </summary>
public enum CaseActivityType
{
    Unspecified,
    CommandExecution,
    RecordCreated,
    RecordUpdated,
    RecordDeleted,
    Logging,
    Error
}

public class CaseActivity : Record<CaseActivity>
{
    #region Constructors

    public CaseActivity(IDataContext dataContext) : base(dataContext)
    {
    }

    #endregion Constructors

    #region Methods

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        // ActivityCode is cast to int for storage and cast back on load. Details is typed as the
        // interface, so any ActivityDetails subclass can be stored here.
        fields.ForType<CaseActivity>()
            .Add<int>(nameof(AutoId), r => r.AutoId, (r, v) => r.AutoId = v, DataKeyField.PrimaryKey)
            .Add<int>(nameof(ActivityBy), r => r.ActivityBy, (r, v) => r.ActivityBy = v)
            .Add<DateTime>(nameof(ActivityOn), r => r.ActivityOn, (r, v) => r.ActivityOn = v)
            .Add<int>(nameof(ActivityCode), r => (int)r.ActivityCode, (r, v) => r.ActivityCode = (CaseActivityType)v)
            .Add<IActivityDetails>(nameof(Details), r => r.Details, (r, v) => r.Details = v);
    }

    #endregion Methods

    #region Properties

    private int _autoId;
    public int AutoId
    {
        get => _autoId;
        set
        {
            // SetProperty returns false when the value is unchanged, and the setter exits there
            // without any key-change notification.
            if (!Notifier.SetProperty(ref _autoId, value, out int oldValue, true))
            {
                return;
            }

            // A key may only be assigned when the old or new value is unset (zero or less). For
            // example, 0 to 12 and 12 to 0 pass, but 12 to 13 fails the guard.
            bool isOrWasUnset = value <= 0 || oldValue <= 0;
            Guard.IsTrue(isOrWasUnset);

            // Raises the key change with both values, then notifies PrimaryKey as well as AutoId
            // because the two properties read the same field.
            OnPrimaryKeyChanged(value, oldValue);
            OnPropertyChanged(nameof(PrimaryKey));
            OnPropertyChanged(nameof(AutoId));
        }
    }

    private int _activityBy;
    public int ActivityBy 
    {
        get => _activityBy;
        set => Notifier.SetProperty(ref _activityBy, value); 
    }

    private DateTime _activityOn;
    public DateTime ActivityOn 
    {
        get => _activityOn;
        set => Notifier.SetProperty(ref _activityOn, value); 
    }

    private CaseActivityType _activityCode;
    public CaseActivityType ActivityCode
    {
        get => _activityCode;
        set => Notifier.SetProperty(ref _activityCode, value);
    }

    private IActivityDetails _details;
    public IActivityDetails Details
    {
        get => _details;
        set => Notifier.SetProperty(ref _details, value);
    }

    /// <summary>
    /// Sealed alias for AutoId, so setting PrimaryKey runs the same guard and notifications.
    /// </summary>
    public override sealed int PrimaryKey
    {
        get => AutoId;
        set => AutoId = value;
    }

    #endregion Properties
}
