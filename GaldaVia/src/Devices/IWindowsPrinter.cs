/*
 * A Windows printer that also exposes its System.Printing print queue.
 */
using System.Printing;

namespace OblaRo.Devices
{
	public interface IWindowsPrinter : IPrinter
	{
		PrintQueue PrintQueue { get; }
	}
}
