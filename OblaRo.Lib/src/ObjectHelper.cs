/*
 * Null-aware comparison helper: returns true when either argument is null and sets compareResult
 * so null sorts before non-null, with two nulls comparing equal.
 */
namespace OblaRo;

public static class ObjectHelper
{
    public static bool IsEitherNull(object x, object y, out int compareResult)
    {
        if (x == null && y == null)
        {
            compareResult = 0;
            return true;
        }
        if (x == null)
        {
            compareResult = -1;
            return true;
        }
        if (y == null)
        {
            compareResult = 1;
            return true;
        }
        compareResult = 0;
        return false;
    }
}
