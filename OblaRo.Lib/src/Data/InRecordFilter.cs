/*
 * Turns a field and a set of values into a membership filter, rendered one way as a data
 * expression and tested another way against in-memory values. ToDataExpression renders the
 * distinct values, and subclasses can override the field and value formatting hooks it calls for
 * each one.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.Data
{
    public abstract class InRecordFilter<TValue>
        : RecordFilterMultipleBase<TValue>
    {
        protected InRecordFilter(string fieldName, IEnumerable<TValue> values)
            : base(fieldName, values)
        {
        }

        public override string ToDataExpression(IDataExpressionProvider exp)
        {
            // Duplicates are removed before counting, so values {5, 5} take the single-value
            // branch and render as one equality.
            var values = Values.Distinct().ToReadOnly();
            var fldName = GetPreparedFieldName(exp);

            // An empty value set goes to Guard.ThrowUnexpected rather than producing an empty IN
            // list.
            if (values.Count == 0)
                Guard.ThrowUnexpected();

            if (values.Count == 1)
                return fldName + "=" + GetPreparedValue(exp, values[0]);
            else
            {
                // Values are split into chunks of 1000; for example, 2500 values give three IN
                // lists joined with OR inside one pair of parentheses.
                var items = values.Batch(1000).Select(p => string.Join(",", p.Select(v => GetPreparedValue(exp, v))));
                return "(" + string.Join(" OR ", items.Select(v => fldName + " IN (" + v + ")")) + ")";
            }
        }

        public override bool IsValueMatch(TValue recordValue)
        {
            // The raw Values are checked, not the distinct ones; duplicates do not change the
            // result.
            return Values.Contains(recordValue);
        }

        protected virtual string GetPreparedFieldName(IDataExpressionProvider exp)=>FieldName;

        protected virtual string GetPreparedValue(IDataExpressionProvider exp, TValue value)
        {
            // A null value renders as an empty string.
            return value?.ToString() ?? string.Empty;
        }
    }
}
