/*
 * Narrows a string filter on the "Name" field to User records, reading each record's name directly
 * and accepting only sources that hold users.
 */
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Passes the users of the given name, ignoring case.
/// </summary>
public sealed class UserNameFilter : StringRecordFilter
{
    public UserNameFilter(string? name) : base("Name", name) { }

    public override IRecordFilter Clone() => new UserNameFilter(Value);

    public override bool TryGetRecordValue(IRecord record, out string? recordValue)
    {
        recordValue = (record as User)?.Name;
        return record is User;
    }

    /// <summary>
    /// A null source makes the comparison null rather than true, so it is rejected.
    /// </summary>
    public override bool IsValidForSource(IRecordSource? source) => source?.IsSourceForType<User>() == true;
}
