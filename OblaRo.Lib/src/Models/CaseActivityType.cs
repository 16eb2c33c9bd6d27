/*
 * Activity codes, grouped by thousands; record events are 3000 to 3002.
 */
namespace OblaRo.Models;

public enum CaseActivityType
{
    Unspecified = 0,
    Logging = 1,
    Error = 1000,
    CommandExecution = 2000,
    RecordCreated = 3000,
    RecordUpdated = 3001,
    RecordDeleted = 3002,
}
