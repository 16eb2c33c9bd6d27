/*
 * Kinds of record operation, passed to ICaseActivityLogger.LogRecordChange to say what happened.
 */
namespace OblaRo.Models;

public enum RecordSourceOperation
{
    Select,
    Insert,
    Update,
    Delete,
}
