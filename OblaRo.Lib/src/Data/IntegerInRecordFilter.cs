/*
 * Base for filters that match an integer field against a set of values. In memory the test uses
 * Contains, and in a query the provider builds an equals-any expression.
 */
namespace OblaRo.Data;

public abstract class IntegerInRecordFilter : RecordFilterMultipleBase<int>
{
  #region Methods

  public override string ToDataExpression(IDataExpressionProvider exp) => exp.FilterNumericEqualsAny(FieldName, Values);

  public override bool IsValueMatch(int recordValue) => Values.Contains(recordValue);

  #endregion Methods

  #region Constructors

  protected IntegerInRecordFilter(string fieldName, params int[] values) : base(fieldName, values) { }

  protected IntegerInRecordFilter(string fieldName, IEnumerable<int> values) : base(fieldName, values) { }

  #endregion Constructors
}
