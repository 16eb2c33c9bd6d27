/*
 * Registers one shared dispatcher that sends work to the running application's UI thread and
 * queues calls from that thread as well.
 */
using System.Windows;

namespace OblaRo.Threading
{
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IMainThreadDispatcher))]
    public class WpfMainThreadDispatcher : WpfDispatcher, IMainThreadDispatcher
    {
        public WpfMainThreadDispatcher()
            : base(Application.Current.Dispatcher, false)
        {
        }
    }
}
