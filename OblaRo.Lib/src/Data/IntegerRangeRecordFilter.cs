/*
 * Integer form of RangeRecordFilter that passes the field name and both bounds straight through.
 */
namespace OblaRo.Data;

public abstract class IntegerRangeRecordFilter : RangeRecordFilter<int>
{
  #region Constructors

  protected IntegerRangeRecordFilter(string fieldName, int min, int max) : base(fieldName, min, max) { }

  #endregion Constructors
}
