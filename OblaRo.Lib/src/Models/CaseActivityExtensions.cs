/*
 * Maps each activity type to a short display label. Any type without its own case returns
 * "Unknown".
 */
namespace OblaRo.Models;
public static class CaseActivityExtensions
{
    #region Methods

    public static string GetLabel(this CaseActivityType c)
    {
        switch (c)
        {
            case CaseActivityType.CommandExecution: return "Command";
            case CaseActivityType.RecordCreated: return "Record created";
            case CaseActivityType.RecordUpdated: return "Record updated";
            case CaseActivityType.RecordDeleted: return "Record deleted";
            case CaseActivityType.Logging: return "Logging changed";
            default: return "Unknown";
        }
    }

    #endregion Methods
}
