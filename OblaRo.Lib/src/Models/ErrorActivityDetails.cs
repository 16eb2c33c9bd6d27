/*
 * Details for an error: a message plus free-text details. Here Details is a string, separate from
 * CaseActivity.Details. The summary is the message, or an empty string when the message is null.
 */
using OblaRo.Data;

namespace OblaRo.Models;

public class ErrorActivityDetails : ActivityDetails<ErrorActivityDetails>
{
    #region Methods

    public override string GetSummary() => Message ?? "";

    public override CaseActivityType GetActivityCode()
    => CaseActivityType.Error;

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        fields.ForType<ErrorActivityDetails>()
            .Add(nameof(Message), r => r.Message, (r, v) => r.Message = v)
            .Add(nameof(Details), r => r.Details, (r, v) => r.Details = v);
    }

    #endregion Methods

    #region Properties

    public string Details { get; set; }

    public string Message { get; set; } = string.Empty;

    #endregion Properties
}
