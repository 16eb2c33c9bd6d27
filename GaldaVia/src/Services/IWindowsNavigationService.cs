/*
 * Extends WPF navigation with a print document properties dialog that returns a ticket, and with a
 * delayed reset of hardware acceleration.
 */
using System.Printing;
using System.Threading.Tasks;
using System.Windows;

namespace OblaRo.Services
{
	public interface IWindowsNavigationService : IWpfNavigationService
	{
		Task<PrintTicket> ShowPrintDocumentProperties( PrintQueue queue, PrintTicket ticket, Window? owner = null );
		Task ResetUIHardwareAcceleration( int msDelay = 3000 );
		bool IsUIHardwareAccelerationResetRequested { get; }
	}
}
