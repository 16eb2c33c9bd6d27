using OblaRo.ViewModel;
using MvvmCross.Base;
using System.Threading.Tasks;
using System.Windows;
using System.Runtime.CompilerServices;
using OblaRo.Services;
using System.Printing;

namespace OblaRo.Windows.Services
{
	/// <summary>
	/// Specifies a windows navigation service.
	/// </summary>
	public interface IWindowsNavigationService : INavigationService
	{
		/// <summary>
		/// Shows the document properties dialog box for the specified <paramref name="queue"/>,
		/// pre-initialized to the specified <paramref name="ticket"/> and with the specified
		/// <paramref name="owner"/> window.
		/// </summary>
		Task<PrintTicket> ShowPrintDocumentProperties(PrintQueue queue, PrintTicket ticket, Window owner = null);

		/// <summary>
		/// Shows a message box the user can check to reset the UI in Hardware Acceleration.
		/// </summary>
		Task ResetUIHardwareAcceleration(int msDelay = 3000);

		/// <summary><c>true</c> if the UI has requested that the UI is in software rendering until next app launch, <c>false</c> otherwise.</summary>
		bool IsUIHardwareAccelerationResetRequested { get; }
	}
}
