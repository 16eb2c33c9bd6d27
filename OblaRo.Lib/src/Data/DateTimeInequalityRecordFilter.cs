using System;

namespace OblaRo.Data
{
	/// <summary>
	///   A record filter that applies an inequality check to a date time value.
	/// </summary>
	public abstract class DateTimeInequalityRecordFilter
		: RecordFilterBase<DateTime>
	{
		#region Constructors
		/// <summary>
		///   Instantiates a new instance of the DateTimeInequalityRecordFilter class.
		/// </summary>
		/// <param name="fieldName"> The field name to filter. </param>
		/// <param name="op"> The comparison operator. </param>
		/// <param name="value"> The filter value. </param>
		protected DateTimeInequalityRecordFilter(string fieldName, ComparisonOperator op, DateTime value)
			: base(fieldName, value)
		{
			this.Operator = op;
		}
		#endregion

		#region Methods
		/// <inheritdoc />
		public override string ToDataExpression(IDataExpressionProvider exp)
		{
			// The comparison is handed to the expression provider, so a query filter behaves as
			// IsValueMatch does only if the provider compares DateTime kinds and precision in the
			// same way.
			return exp.FilterDateTime(
				this.FieldName,
				this.Value,
				this.Operator
			);
		}
		#endregion

		#region Methods: RecordFilterBase<T> Overrides
		/// <summary>
		///   Indicates whether the given value matches this record filter.
		/// </summary>
		/// <param name="recordValue"> The value to check. </param>
		/// <returns> true if the value matches; otherwise, false. </returns>
		public override bool IsValueMatch(DateTime recordValue)
		{
			// DateTime comparison uses ticks alone and ignores Kind, so a UTC and a local value
			// with equal ticks compare equal.
			return this.Operator switch
			{
				ComparisonOperator.NotEqualTo => recordValue != this.Value,
				ComparisonOperator.EqualTo => recordValue == this.Value,
				ComparisonOperator.GreaterThan => recordValue > this.Value,
				ComparisonOperator.GreaterThanOrEqualTo => recordValue >= this.Value,
				ComparisonOperator.LessThan => recordValue < this.Value,
				ComparisonOperator.LessThanOrEqualTo => recordValue <= this.Value,
				_ => throw new NotSupportedException(),
			};
		}
		#endregion

		#region Properties
		/// <summary>
		///   Specifies the comparison operator to use when filtering records.
		/// </summary>
		/// <value> The comparison operator. </value>
		public ComparisonOperator Operator { get; }
		#endregion
	}
}
