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
    }
}
