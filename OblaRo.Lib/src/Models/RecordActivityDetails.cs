using OblaRo.Data;

namespace OblaRo.Models;

public class RecordActivityDetails : ActivityDetails<RecordActivityDetails>
{
    #region Methods

    public override string GetSummary() => $"{Type}: {Description}";

    /// <summary>
    /// Maps the record operation to an activity code. Any operation other than insert, update or
    /// delete gives Unspecified.
    /// </summary>
    public override CaseActivityType GetActivityCode()
    {
        switch (Operation)
        {
            case RecordSourceOperation.Insert: return CaseActivityType.RecordCreated;
            case RecordSourceOperation.Update: return CaseActivityType.RecordUpdated;
            case RecordSourceOperation.Delete: return CaseActivityType.RecordDeleted;
        }

        return CaseActivityType.Unspecified;
    }

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        fields.ForType<RecordActivityDetails>()
            .Add(nameof(Operation), r => r.Operation, (r, v) => r.Operation = v)
            .Add(nameof(Type), r => r.Type, (r, v) => r.Type = v)
            .Add(nameof(Description), r => r.Description, (r, v) => r.Description = v);
    }

    #endregion Methods

    #region Properties

    public RecordSourceOperation Operation { get; set; }

    public string Type { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    #endregion Properties
}
