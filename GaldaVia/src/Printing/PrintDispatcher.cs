/*
 * Registers a single shared print dispatcher, built over the dispatcher StartDispatcher creates
 * under the name "OblaRo Print Thread".
 */
namespace OblaRo.Printing;

using System.Windows.Threading;
using OblaRo.Threading;

[ServiceRegistration(ServiceInstanceScope.Singleton, typeof(IPrintDispatcher))]
public class PrintDispatcher : WpfDispatcher, IPrintDispatcher
{
	public PrintDispatcher() : base(StartDispatcher("OblaRo Print Thread"), false)
	{
	}
}
