namespace OblaRo.Data;

/// <summary>
/// Base class for record filters where all records of a data source are filtered and excluded based on a simple
/// inequality expression testing a record attribute against a sqlite value.<br />
/// ( e.g. attributeName [&lt;, &lt;=, &gt;, &gt;=, ==, !=] value ) (not currently parenthesized)
/// </summary>
public abstract class IntegerInequalityRecordFilter : RecordFilterBase<int>
{
  #region Properties

  /// <summary>
  /// Chooses how a record value is compared with Value, both in memory and in the generated
  /// expression.
  /// </summary>
  public ComparisonOperator Operator { get; }

  #endregion Properties

  #region Methods

  /// <summary>
  /// The expression must use the same operator as IsValueMatch so that database and in-memory
  /// filtering agree.
  /// </summary>
  public override string ToDataExpression(IDataExpressionProvider exp) => exp.FilterNumeric(this.FieldName, this.Value, this.Operator);

  /// <summary>
  /// Any operator value not listed throws NotSupportedException instead of quietly matching
  /// nothing.
  /// </summary>
  public override bool IsValueMatch(int recordValue) =>
    this.Operator switch
    {
      ComparisonOperator.NotEqualTo => recordValue != this.Value,
      ComparisonOperator.EqualTo => recordValue == this.Value,
      ComparisonOperator.GreaterThan => recordValue > this.Value,
      ComparisonOperator.GreaterThanOrEqualTo => recordValue >= this.Value,
      ComparisonOperator.LessThan => recordValue < this.Value,
      ComparisonOperator.LessThanOrEqualTo => recordValue <= this.Value,
      _ => throw new NotSupportedException(),
    };

  #endregion Methods

  #region Constructors

  protected IntegerInequalityRecordFilter(string fieldName, ComparisonOperator op, int value) : base(fieldName, value) => this.Operator = op;

  #endregion Constructors
}
