using OblaRo.Services;
using OblaRo.Threading;
using System.Windows;

namespace OblaRo.Windows.Services
{
    [ServiceRegistration(
        ServiceInstanceScope.Singleton,
        typeof(IMainThreadDispatcher)
    )]
    public class WindowsMainThreadDispatcher : WindowsDispatcher,
        IMainThreadDispatcher
    {
        /// <summary>
        /// Wraps the WPF application's dispatcher, so Application.Current must already exist when
        /// this is resolved.
        /// </summary>
        public WindowsMainThreadDispatcher() : base(
            Application.Current.Dispatcher,
            dispatchSynchronouslyWhenSynchronized: false
        )
        {
        }
    }

    [ServiceRegistration(
        ServiceInstanceScope.Singleton,
        typeof(IViewModelThreadDispatcher)
    )]
    public class WindowsViewModelThreadDispatcher : WindowsDispatcher,
        IViewModelThreadDispatcher
    {
        /// <summary>
        /// Runs view-model work on its own dispatcher thread; work asked for from that thread runs
        /// at once instead of being queued.
        /// </summary>
        public WindowsViewModelThreadDispatcher() : base(
            StartDispatcher("OblaRo View-Model Thread"),
            dispatchSynchronouslyWhenSynchronized: true
        )
        {
        }
    }

    [ServiceRegistration(
        ServiceInstanceScope.Singleton,
        typeof(IPresentationDispatcher)
    )]
    public class PresentationDispatcher : WindowsDispatcher,
        IPresentationDispatcher
    {
        /// <summary>
        /// Presentation work gets a separate dispatcher thread from both the UI and view-model
        /// threads.
        /// </summary>
        public PresentationDispatcher() : this(
            StartDispatcher("OblaRo Presentation Thread")
        )
        {
        }

        /// <summary>
        /// Work is always queued on the source dispatcher, even when asked for from its own thread.
        /// </summary>
        protected PresentationDispatcher(System.Windows.Threading.Dispatcher source) : base(source, dispatchSynchronouslyWhenSynchronized: false)
        {
        }
    }
}
