/*
 * Canvas view model for a printed page: page size and margins are set in inches, alongside
 * read-only print settings and printer.
 */
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Printing;

public interface IPrintPageViewModelBase : ICanvasViewModel
{
/* Methods */

    void SetPageSize(float widthInches, float heightInches);
    void SetPageMargin(float leftInches, float topInches, float rightInches, float bottomInches);


/* Properties */

    PrintSettings Settings { get; }
    IPrinter Printer { get; }
    new ICanvasList Content { get; set; }
}
