namespace OblaRo.Data
{
    /// <summary>
    /// Classifies filter operators into overlapping groups; NotMatches is both an inequality and a
    /// text match, so callers may see true from more than one of these.
    /// </summary>
    public static class FilterOperatorExtensions
    {
        /// <summary>
        /// True for every operator whose match excludes the compared value or bounds it, not only
        /// NotEqual; Equal, Matches, Like and the bitwise operators return false.
        /// </summary>
        public static bool IsInequality(this FilterOperator op)
        {
            switch(op)
            {
                case FilterOperator.NotEqual:
                case FilterOperator.GreaterThanOrEqual:
                case FilterOperator.GreaterThan:
                case FilterOperator.LessThanOrEqual:
                case FilterOperator.LessThan:
                case FilterOperator.NotMatches:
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
        /// Like is grouped with Matches and NotMatches, so it counts as a text match but not as an
        /// inequality.
        /// </summary>
        public static bool IsTextMatch(this FilterOperator op)
        {
            switch (op)
            {
                case FilterOperator.Matches:
                case FilterOperator.NotMatches:
                case FilterOperator.Like:
                    return true;
                default:
                    return false;
            }
        }
    }
}
