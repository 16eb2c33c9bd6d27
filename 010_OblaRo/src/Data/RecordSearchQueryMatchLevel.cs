namespace OblaRo.Data;

/// <summary>
/// How closely a name must match a search query. Each level includes the matches of the levels
/// before it, so results come exact matches first.
/// </summary>
public enum RecordSearchQueryMatchLevel
{
    Exact = 0,
    BeginsWith = 1,
    Contains = 2,

    /// <summary>
    /// The broadest search: names that hold the query anywhere, in any case.
    /// </summary>
    CaseInsensitive = 3,
}
