namespace OblaRo.Data
{
    /// <summary>
    /// Classifies filter operators as inequalities, bitwise operators or text matches; EqualTo is
    /// none of these, and no operator is in more than one group.
    /// </summary>
    public static class FilterOperatorExtensions
    {
        /// <summary>
        /// True for every operator whose match excludes the compared value or bounds it, not only
        /// NotEqualTo; EqualTo, the text matches and the bitwise operators return false.
        /// </summary>
        public static bool IsInequality(this FilterOperator op)
        {
            switch(op)
            {
                case FilterOperator.NotEqualTo:
                case FilterOperator.GreaterThanOrEqualTo:
                case FilterOperator.GreaterThan:
                case FilterOperator.LessThanOrEqualTo:
                case FilterOperator.LessThan:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsBitwise(this FilterOperator op)
        {
            switch (op)
            {
                case FilterOperator.BitwiseAnd:
                case FilterOperator.BitwiseOr:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Contains and BeginsWith (the pattern matches) are grouped with Matches as text matches.
        /// </summary>
        public static bool IsTextMatch(this FilterOperator op)
        {
            switch (op)
            {
                case FilterOperator.Matches:
                case FilterOperator.Contains:
                case FilterOperator.BeginsWith:
                    return true;
                default:
                    return false;
            }
        }
    }
}
