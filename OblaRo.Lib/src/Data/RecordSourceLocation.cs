namespace OblaRo.Data;

/// <summary>
/// The tables of a case database. A record source uses the name as its table name, and the change
/// log stores the number.
/// </summary>
public enum RecordSourceLocation
{
    CaseProperties = 0,
    Users = 1,
    Highlighters = 2,
    L1Media = 3,
    L2Media = 4,
    L3Media = 5,
    L4Media = 6,
    Limits = 7,
    Notebooks = 8,
    Transcripts = 9,
    Changes = 10,
    Activity = 11,
}
