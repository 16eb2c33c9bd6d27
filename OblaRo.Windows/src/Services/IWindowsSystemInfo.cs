using System.Management;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Forms;
using OblaRo.Services;
using OblaRo.Collections;
using OblaRo.Windows.Devices;

namespace OblaRo.Windows.Services
{
	/// <summary>
	/// Interface for a service that exposes system information.
    /// </summary>
	public interface IWindowsSystemInfo : ISystemInfo
	{
		/// <summary>displays connected to the system.</summary>
		IReadOnlyObservableList<IWindowsDisplay> Displays { get; }

		/// <summary><see cref="IWindowsPrinter" /> currently installed on the system.</summary>
		IReadOnlyObservableList<IWindowsPrinter> Printers { get; }
	}
}
