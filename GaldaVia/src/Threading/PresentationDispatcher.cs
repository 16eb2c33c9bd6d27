using System.Windows.Threading;

namespace OblaRo.Threading;

/// <summary>
/// OblaRo dispatcher running on its own presentation thread.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingletonInstance, typeof(IPresentationDispatcher))]
public class PresentationDispatcher : WpfDispatcher, IPresentationDispatcher
{
	/// <summary>
	/// Starts its own named dispatcher thread. The singleton registration gives one presentation
	/// thread per container.
	/// </summary>
	public PresentationDispatcher()
		: this(StartDispatcher("OblaRo Presentation Thread"))
	{}

	protected PresentationDispatcher(Dispatcher source)
		: base(source)
	{}
}
