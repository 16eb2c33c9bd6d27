/*
 * Registers a single shared view-model dispatcher, built like the print dispatcher but with its
 * own thread name and passing true.
 */
namespace OblaRo.Services;

using System.Windows.Threading;
using OblaRo.Threading;
using ViewModels;

[ServiceRegistration(ServiceInstanceScope.Singleton, typeof(IViewModelThreadDispatcher))]
public class ViewModelThreadDispatcher : WpfDispatcher, IViewModelThreadDispatcher
{
	public ViewModelThreadDispatcher() : base(StartDispatcher("OblaRo View-Model Thread"), true)
	{
	}
}
