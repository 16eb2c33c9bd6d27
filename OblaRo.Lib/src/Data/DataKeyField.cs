namespace OblaRo.Data;

/// <summary>
/// Determines how a data field is used to uniquely identify the parent record in a one-to-many relationship.</para>
/// </summary>

public enum DataKeyField
{
    /// <summary>
    /// None (0) marks a field that plays no part in identifying records.
    /// </summary>
    None = 0,
    PrimaryKey = 1,
    ParentForeignKey = 2,
    OtherForeignKey = 3,
}
