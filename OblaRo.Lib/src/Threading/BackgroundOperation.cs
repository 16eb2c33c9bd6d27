/*
 * A named background operation that hands out execution tokens, keeps them in a list and can
 * cancel them all together. Each token is created with this object as its source, sees the work
 * queue as its work list, and comes back through DestroyToken, which removes it from the list and
 * disposes it. Creating, removing and cancelling tokens change the list under one sync lock, which
 * the constructor lets callers share with other objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;

namespace OblaRo.Threading
{
    public class BackgroundOperation : ObservableObject, IBackgroundOperation, IExecutionTokenSource
    {
        IndexedList<IExecutionToken> Tokens { get; } = new IndexedList<IExecutionToken>();

        public bool IsActiveCaseRequired { get; set; } = true;

        public BackgroundOperation(string name, bool isCancellable, IDispatcher dispatcher, object tokenSyncRoot, IWorkQueue workQueue)
        {
            WorkQueue = workQueue;
            // A supplied lock object lets several operations share one lock; without one, the base
            // object's own lock is used.
            SyncLock = tokenSyncRoot ?? base.SyncLock;
            Name = name;
            IsCancellable = isCancellable;
            Dispatcher = dispatcher ?? TaskDispatcher.Default;
        }

        public IExecutionToken CreateToken(bool cancelPrior = false)
        {
            using (TimedLocker.Lock(SyncLock, true))
            {
                // Prior tokens are cancelled before the new one is added, so the new token is
                // never cancelled by this call.
                if (cancelPrior)
                    CancelAllTokens();
                var token = new ExecutionToken(this);
                Tokens.Add(token);
                return token;
            }
        }

        public void DestroyToken(IExecutionToken token)
        {
            try
            {
                // A token this operation does not hold leads to an early return, yet the finally
                // block still disposes it.
                IExecutionToken destroyToken = Tokens.ReadOnly.SingleOrDefault(i => i == token);
                if (destroyToken == null)
                    return;
                using (TimedLocker.Lock(SyncLock, true))
                    Tokens.Remove(destroyToken);
            }
            finally
            {
                token.Dispose();
            }
        }

        public void CancelAllTokens()
        {
            if (!IsCancellable)
                return;
            using (TimedLocker.Lock(SyncLock, true))
            {
                IReadOnlyArray<IExecutionToken> tokens = Tokens.ReadOnly;
                // Only tokens already disposed before this call are removed; tokens cancelled here
                // stay in the list until they are destroyed.
                var disposed = tokens.Where(t => t.IsDisposed).ToReadOnly();
                foreach (var token in tokens)
                    token.TryCancel();
                Tokens.RemoveRange(disposed);
            }
        }

        protected sealed override object SyncLock { get; }
        public IWorkQueue WorkQueue { get; }

        IWorkList IExecutionTokenSource.WorkList => WorkQueue;

        void IExecutionTokenSource.DestroyToken(ExecutionToken token) => DestroyToken(token);

        public string Name { get; }

        public bool IsCancellable { get; }

        /// <summary>
        /// Counts only tokens reporting IsActive, not every token held.
        /// </summary>
        public int ActiveTokenCount => Tokens.Count(t => t.IsActive);

        public IDispatcher Dispatcher { get; }
    }
}
