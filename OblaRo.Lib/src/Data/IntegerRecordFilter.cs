/*
 * Integer filter that always tests equality because the operator is fixed to EqualTo.
 */
namespace OblaRo.Data;

public abstract class IntegerRecordFilter : IntegerInequalityRecordFilter
{
  #region Constructors

  protected IntegerRecordFilter(string fieldName, int value) : base(fieldName, ComparisonOperator.EqualTo, value) { }

  #endregion Constructors
}
