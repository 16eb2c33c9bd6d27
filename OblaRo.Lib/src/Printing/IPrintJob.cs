/*
 * A named print job: the media records to print and their print context.
 */
using OblaRo.Drawing;
using OblaRo.Models;

namespace OblaRo.Printing;

public interface IPrintJob
{
    string Name { get; }
    IReadOnlyList<IMediaRecord> Records { get; }
    IPrintContext PrintContext { get; }
}
