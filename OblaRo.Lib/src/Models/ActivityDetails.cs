/*
 * Abstract base for serializable activity details. Each subclass supplies its own activity code
 * and a one-line summary, and every instance registers under the ActivityDetails data object type.
 */
using OblaRo.Data;

namespace OblaRo.Models;

public abstract class ActivityDetails<TSelf> : SerializableObject<TSelf>, IActivityDetails
where TSelf : ActivityDetails<TSelf>, new()
{
    #region Methods

    public abstract CaseActivityType GetActivityCode();

    public abstract string GetSummary();

    #endregion Methods

    #region Constructors

    protected ActivityDetails() : base(DataObjectType.ActivityDetails)
    {
    }

    #endregion Constructors
}
