using OblaRo.Windows.Devices;
using System.Printing;
using PrintDialog = System.Windows.Controls.PrintDialog;
using OblaRo.Services;
using OblaRo.Spatial;

namespace OblaRo.Windows.Services
{
	/// <summary>
	/// Specifies contract for a print job across implementations.
	/// </summary>
	public interface IWindowsPrintSession : IPrintSession
	{
		/// <summary>Windows <see cref="IWindowsPrinter"/> the job will print to.</summary>
		IWindowsPrinter Printer { get; }

		/// <summary><see cref="PrintTicket"/> passed to the Addressed  <see cref="Printer"/>.</summary>
		PrintTicket	Ticket { get; }
	}
}
