/*
 * Read-only width, height, their larger and smaller value and aspect, plus emptiness from
 * ICanBeEmpty.
 */
namespace OblaRo.Spatial;

public interface IHasWidthAndHeight : ICanBeEmpty
{
    float Width  { get; }
    float Height  { get; }
    float LargestDimension  { get; }
    float SmallestDimension  { get; }
    Aspect Aspect  { get; }
}
