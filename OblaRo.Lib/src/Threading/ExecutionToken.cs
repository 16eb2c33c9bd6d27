/*
 * Execution tokens give each operation a cancellation source, a process-wide sequential id, and a
 * set of the work items running under it. Each token also reports that work to the issuing
 * source's work list. Tokens are cancelled by hand through TryCancel. On Dispose they release
 * their cancellation source and tell the issuing source to drop the token. The case-scoped
 * variants carry a case context, and the holding variant disposes that context once when the token
 * is disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;

using OblaRo.Extensions;
using OblaRo.Services;

namespace OblaRo.Threading
{
    public class CaseScopedHoldingExecutionToken : CaseScopedExecutionToken
    {
        public CaseScopedHoldingExecutionToken (ICaseContext caseContext)
            :base (caseContext)
        {
            // The held context is the same one passed to the base as CaseContext; this class takes
            // on disposing it.
            HeldContext = caseContext;
        }

        public CaseScopedHoldingExecutionToken (IExecutionTokenSource source, ICaseContext caseContext)
            :base (source, caseContext)
        {
            HeldContext = caseContext;
        }

        /// <summary>
        /// The flag is set under the lock so that concurrent Dispose calls dispose the context only
        /// once; the context is disposed after leaving the lock, so its disposal does not run while
        /// SyncLock is held.
        /// </summary>
        protected override void Dispose (bool disposing)
        {
            var flag = false;
            using (TimedLocker.Lock (SyncLock))
            {
                if (HasDisposedContext == false)
                {
                    HasDisposedContext = true;
                    flag = true;
                }
            }

            if (flag)
                HeldContext.Dispose ();

            base.Dispose (disposing);
        }

        private bool HasDisposedContext { get; set; }

        private ICaseContext HeldContext { get; }
    }
    
    /// <remarks>
    /// Manual cancellation
    /// </remarks>
    public class CaseScopedExecutionToken : ExecutionToken
    {
        public CaseScopedExecutionToken (ICaseContext caseContext)
        {
            CaseContext = caseContext;
        }

        public CaseScopedExecutionToken (IExecutionTokenSource source, ICaseContext caseContext)
            :base (source)
        {
            CaseContext = caseContext;
        }
        
        public ICaseContext CaseContext { get; }
    }

    /// <remarks>
    /// Manual cancellation
    /// </remarks>
    public class ExecutionToken : Disposable, IExecutionToken
    {
        /// <summary>
        /// Shared by all tokens; Interlocked.Increment gives each token a distinct id starting at
        /// 1, even when tokens are created on several threads.
        /// </summary>
        private static long _autoId;

        /// <summary>
        /// Used as a concurrent set of running work; the values are always null.
        /// </summary>
        private ConcurrentDictionary<IWork, Object?> ActiveTasksInternal { get; } = new ConcurrentDictionary<IWork, Object?> ();
        
        public ExecutionToken ()
        {
            TokenId = Interlocked.Increment (ref _autoId);
            CancellationTokenSource = new CancellationTokenSource ();
        }

        public ExecutionToken (IExecutionTokenSource operation)
            :this ()
        {
            Source = operation;
        }

        /// <summary>
        /// Includes the id of the thread calling ToString, not the thread that created the token.
        /// </summary>
        public override string ToString ()
        {
            var threadId = Thread.CurrentThread.ManagedThreadId;
                
            return this.ToDiagnostic (TokenId, threadId, Source?.Name);
        }

        /// <summary>
        /// A disposed token that was never cancelled does not throw here. The exception is swallowed
        /// and logged; a disposed token that was cancelled throws OperationCanceledException.
        /// </summary>
        public void ThrowIfCancellationRequested ()
        {
            try
            {
                CancellationToken.ThrowIfCancellationRequested ();
            }
            catch (ObjectDisposedException)
            {
                if (IsCancellationRequested == false)
                    Log.DebugOut ($"[NOTICE] Accessed a disposed token that was never cancelled: {this}");
                else
                    throw new OperationCanceledException ();
            }
        }

        /// <summary>
        /// Returns true once cancellation is requested, including when Cancel itself throws
        /// OperationCanceledException, and false for a token already disposed. With dispose set,
        /// the token is disposed in finally on every path. When cancellation succeeded, IsInUse is
        /// already false by the time Dispose checks it.
        /// </summary>
        public bool TryCancel (bool dispose = false)
        {
            try
            {
                if (IsDisposed)
                    return false;
                
                CancellationTokenSource.Cancel ();
                return true;
            }
            catch (OperationCanceledException)
            {
                return true;
            }
            catch (ObjectDisposedException)
            {
                Log.DebugOut ($"Failed to cancel a disposed token: {this}.");
            }
            finally
            {
                if (dispose)
                    Dispose ();
            }

            return false;
        }

        public virtual void RegisterWork (IWork task)
        {
            // TryAdd ignores a work item that is already registered, so registering twice leaves
            // one entry.
            ActiveTasksInternal.TryAdd (task, null);
            Source?.WorkList.AddActiveWork (task);
        }

        public virtual void UnregisterWork (IWork task)
        {
            ActiveTasksInternal.TryRemove (task, out var ignored);
            Source?.WorkList.RemoveActiveWork (task);
        }

        void IExecutionToken.OnWorkBegin (IWork task) => RegisterWork (task);

        void IExecutionToken.OnWorkEnd (IWork task) => UnregisterWork (task);

        protected override void Dispose (bool disposing)
        {
            // Disposing while work is registered and the token is not cancelled fails this guard;
            // the check runs before the disposed test, so it applies to repeated calls too.
            Guard.IsFalse (IsInUse);
            
            if (!disposing || IsDisposed) return;
            
            base.Dispose (disposing);
            // The token is marked disposed and removed from its source before the cancellation
            // source is released.
            Source?.DestroyToken (this);

            CancellationTokenSource.Dispose ();
        }

        private CancellationTokenSource CancellationTokenSource { get; }

        public IExecutionTokenSource? Source { get; }
        public bool IsCancellationRequested => CancellationTokenSource.IsCancellationRequested;
        public CancellationToken CancellationToken => CancellationTokenSource.Token;
        public long TokenId { get; }
        public bool IsDisposed => base.IsDisposed;
        public string OperationName => Source?.Name ?? GetType ().Name;
        /// <summary>
        /// Without an issuing source, work falls back to the synchronous dispatcher.
        /// </summary>
        public IDispatcher Dispatcher => Source?.Dispatcher ?? SynchronousDispatcher.Default;
        public bool IsActive => !IsDisposed && !IsCancellationRequested;
        /// <summary>
        /// Set by the operation that issued the token; work under it waits for, and holds, the
        /// open case.
        /// </summary>
        public bool IsActiveCaseRequired => Source is IBackgroundOperation { IsActiveCaseRequired: true };
        /// <summary>
        /// A cancelled token never counts as in use, whatever work is still registered.
        /// </summary>
        public bool IsInUse => !IsCancellationRequested && ActiveTasksInternal.Count > 0;
    }
}
