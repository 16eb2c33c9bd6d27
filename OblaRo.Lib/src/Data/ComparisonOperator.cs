namespace OblaRo.Data;

//--------------------------------------------------------------------------------------------------------------------------
/// <summary>
///   Represents a logical comparison operator that can be translated into a SQL WHERE clause or similar expression.</para>
/// </summary>

public enum ComparisonOperator
{
    /// <summary>
    /// NotEqualTo has the value 0, so a default-initialised operator means "not equal", not
    /// "equal".
    /// </summary>
    NotEqualTo = 0,
    EqualTo = 1,
    GreaterThan = 2,
    GreaterThanOrEqualTo = 3,
    LessThan = 4,
    LessThanOrEqualTo = 5,
}
