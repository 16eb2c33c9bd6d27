/*
 * Exposes the start and end of a range as untyped objects, so implementers choose the value type.
 */
namespace OblaRo
{
    public interface IRange
    {
        object Begin { get; }

        object End { get; }
    }
}
