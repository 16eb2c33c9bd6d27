/*
 * Registers, per scope, a WPF dispatcher wrapper bound to the running application's UI dispatcher.
 */
using OblaRo.Threading;
using System.Windows;
using System.Windows.Threading;

namespace OblaRo.Threading
{
    [ServiceRegistration(ServiceInstanceScope.PerScope, typeof(IPresentationDispatcher))]
    public class PresentationDispatcher
        : WpfDispatcher, IPresentationDispatcher
    {
        /// <summary>
        /// Application.Current must already exist when this runs.
        /// </summary>
        public PresentationDispatcher()
            : this(Application.Current.Dispatcher)
        { }

        protected PresentationDispatcher(Dispatcher source)
            : base(source)
        { }
    }
}
