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
    /// Names that hold the query as a whole word; the tree's notebook search adds its name
    /// filters from this level on.
    /// </summary>
    ContainsWholeWord = 3,

    /// <summary>
    /// The broadest search: names that hold the query anywhere, in any case.
    /// </summary>
    CaseInsensitive = 4,
}
