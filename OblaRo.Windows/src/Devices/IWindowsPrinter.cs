using OblaRo.Devices;

namespace OblaRo.Windows.Devices
{
	/// <summary>
	/// Interface for Windows installed printers.
	/// </summary>
	public interface IWindowsPrinter : IPrinter
	{
		/// <summary>Wrapped print queue.</summary>
		System.Printing.PrintQueue PrintQueue { get; }
	}
}
