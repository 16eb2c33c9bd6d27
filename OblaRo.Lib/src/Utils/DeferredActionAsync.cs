using System;
using System.Threading.Tasks;

namespace OblaRo.Utils
{
    /// <summary>
    /// Runs an asynchronous action when it is disposed, once; an <c>await using</c> block defers
    /// the action to the end of the block.
    /// </summary>
    public class DeferredActionAsync : System.IAsyncDisposable
    {
        readonly Func<Task>? _action;
        int _disposed;

        public DeferredActionAsync(Func<Task>? action)
        {
            _action = action;
        }

        /// <summary>
        /// The action is awaited first, then <see cref="DisposeAsyncCore"/>; later calls do nothing.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            if (_action != null)
                await _action();

            await DisposeAsyncCore();
        }

        protected virtual ValueTask DisposeAsyncCore() => default;
    }
}
