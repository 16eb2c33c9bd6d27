using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace OblaRo.Threading
{
    /// <summary>
    /// The checked call with a result for a WPF <see cref="Dispatcher"/> (the one without is
    /// OblaRo.Windows.Extensions.DispatcherExtensions'): on the dispatcher's own thread the
    /// function runs inline, from any other thread it is queued at the given priority.
    /// </summary>
    public static class WpfDispatcherExtensions
    {
        public static Task<T> InvokeAsyncChecked<T>(this Dispatcher d, Func<T> func, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            if (d.CheckAccess())
            {
                return Task.FromResult(func());
            }

            return d.InvokeAsync(func, priority).Task;
        }

        /// <summary>
        /// Runs the action inline on the dispatcher's own thread; from any other thread it runs
        /// at the given priority and the call waits for it.
        /// </summary>
        public static void InvokeChecked(this Dispatcher d, Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            if (d.CheckAccess())
            {
                action();
                return;
            }

            d.Invoke(action, priority);
        }
    }
}
