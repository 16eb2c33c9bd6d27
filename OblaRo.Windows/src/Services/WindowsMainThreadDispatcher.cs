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
            leaveOpen: false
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
        /// Runs view-model work on its own dispatcher thread; leaveOpen true keeps that dispatcher
        /// running when this wrapper is released.
        /// </summary>
        public WindowsViewModelThreadDispatcher() : base(
            StartDispatcher("OblaRo View-Model Thread"),
            leaveOpen: true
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
        /// leaveOpen false means this wrapper owns the source dispatcher's lifetime.
        /// </summary>
        protected PresentationDispatcher(System.Windows.Threading.Dispatcher source) : base(source, leaveOpen: false)
        {
        }
    }
}
