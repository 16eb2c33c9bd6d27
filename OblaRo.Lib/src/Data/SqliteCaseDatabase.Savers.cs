/*
 * Exposes the data context's record sources and creates the Changes or Activity table on request.
 */
using System;
using OblaRo.Services;

namespace OblaRo.Data;

partial class SqliteCaseDatabase
{
    public IRecordSources RecordSources => DataContext.RecordSources;
    /// <summary>
    /// Only Changes and Activity are handled; any other location throws ArgumentException.
    /// </summary>
    public void AddTable(RecordSourceLocation location)
    {
        switch (location)
        {
            case RecordSourceLocation.Changes:
                AddChangesTable();
                break;
            case RecordSourceLocation.Activity:
                AddActivityTable();
                break;
            default:
                throw new ArgumentException($"Can't add table of type '{location}'.");
        }
    }
}
