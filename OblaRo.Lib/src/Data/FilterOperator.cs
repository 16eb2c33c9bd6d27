/*
 * Names the operators a filter can apply: two bitwise, six comparisons, and three text tests. Each
 * value is set explicitly, so reordering members keeps their numbers.
 */
namespace OblaRo.Data
{
    public enum FilterOperator
    {
        BitwiseAnd              = 0,
        BitwiseOr               = 1,
        NotEqualTo              = 2,
        EqualTo                 = 3,
        GreaterThan             = 4,
        GreaterThanOrEqualTo    = 5,
        LessThan                = 6,
        LessThanOrEqualTo       = 7,
        Matches                 = 8,
        Contains                = 9,
        BeginsWith              = 10,
    }
}
