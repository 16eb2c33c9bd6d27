/*
 * An async-disposable scope whose disposal awaits a release callback.
 */
using System;
using System.Threading.Tasks;

namespace OblaRo.Utils
{
    public class ResourceHoldingScopeAsync : IAsyncDisposable
    {
        readonly Func<Task> _releaseCallback;

        public ResourceHoldingScopeAsync(Func<Task> releaseCallback)
        {
            _releaseCallback = releaseCallback;
        }

        protected ResourceHoldingScopeAsync()
        {
        }

        /// <summary>
        /// With no callback, as left by the protected constructor, disposal completes at once.
        /// </summary>
        public ValueTask DisposeAsync() => new(_releaseCallback?.Invoke() ?? Task.CompletedTask);
    }
}
