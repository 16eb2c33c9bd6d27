/*
 * An execution token that does nothing: it cannot be cancelled or disposed, ignores work beginning
 * and ending, never throws on a cancellation check, and uses the synchronous dispatcher. Its id is
 * -1, and IsActive stays false because nothing ever sets it.
 */
using System.Threading;

namespace OblaRo.Threading
{
    public class SimpleExecutionToken : IExecutionToken
    {
        public void Dispose()
        {
        }

        public void OnWorkBegin(IWork task)
        {
        }

        public void OnWorkEnd(IWork task)
        {
        }

        public void ThrowIfCancellationRequested()
        {
        }

        public bool TryCancel(bool dispose = false) => false;
        public bool IsCancellationRequested => false;
        public bool IsDisposed => false;
        public string OperationName => GetType().Name;
        public bool IsActiveCaseRequired => false;
        public IDispatcher Dispatcher => SynchronousDispatcher.Default;
        public CancellationToken CancellationToken => CancellationToken.None;
        public long TokenId => -1;
        public bool IsActive { get; }
        public bool IsInUse => false;
    }
}
