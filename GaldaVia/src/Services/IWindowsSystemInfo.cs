/*
 * Adds asynchronous, cancellable printer listing and an observable list of displays to the system
 * information.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Devices;

namespace OblaRo.Services
{
	public interface IWindowsSystemInfo : ISystemInfo
	{
		Task<IReadOnlyList<IWindowsPrinter>> GetPrinters( CancellationToken token = default );
		IReadOnlyObservableList<IWindowsDisplay> Displays { get; }
	}
}
