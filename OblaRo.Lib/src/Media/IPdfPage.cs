/*
 * A PDF page that is also imageable and knows its owning document.
 */
using OblaRo.Models;

namespace OblaRo.Media;

public interface IPdfPage : IImageableFile, IPage
{
    IPdfDocument Document { get; }
}
