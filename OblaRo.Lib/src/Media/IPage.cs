/*
 * Anything with a page number.
 */
namespace OblaRo.Media;

public interface IPage
{
    int PageNumber { get; }
}
