/*
 * Manages named operations that hand out execution tokens and keep them in a list guarded by
 * SyncLock. WorkOperation issues plain tokens, and CaseScopedOperation issues tokens tied to a
 * case context; both can cancel every earlier token before adding the new one. DestroyToken
 * removes and disposes a single token. CancelAllTokens cancels every token and prunes the ones
 * already disposed, and the work list and dispatcher are exposed through IExecutionTokenSource.
 */
using System.Linq;
using OblaRo.Collections;
using OblaRo.Services;

namespace OblaRo.Threading
{
    public class CaseScopedOperation : WorkOperationBase
    {
        public CaseScopedOperation(string name, IWorkList workList)
            : this(name, TaskDispatcher.Default, workList)
        {
        }

        public CaseScopedOperation(string name, IDispatcher dispatcher, IWorkList workList)
            : base(name, dispatcher, workList)
        {
        }

        public CaseScopedExecutionToken CreateToken(ICaseProvider caseProvider, bool cancelPrior = false)
        {
            using (TimedLocker.Lock(SyncLock, true))
            {
                if (cancelPrior)
                {
                    // Earlier tokens are cancelled before the new one is added, so the new token
                    // is not among them.
                    CancelAllTokens();
                }

                // If no case can be held, the exception leaves with no token added, although any
                // cancelPrior cancellation has already happened.
                if (!caseProvider.TryHold(out var caseContext))
                {
                    throw new CaseNotAvailableException();
                }

                // This form holds the case obtained from the provider, while the overload below
                // wraps a context the caller already has.
                var token = new CaseScopedHoldingExecutionToken(this, caseContext);
                Tokens.Add(token);
                return token;
            }
        }

        public CaseScopedExecutionToken CreateToken(ICaseContext caseContext, bool cancelPrior = false)
        {
            using (TimedLocker.Lock(SyncLock, true))
            {
                if (cancelPrior)
                {
                    CancelAllTokens();
                }

                var token = new CaseScopedExecutionToken(this, caseContext);
                Tokens.Add(token);
                return token;
            }
        }
    }

    public class WorkOperation : WorkOperationBase
    {
        public WorkOperation(string name, IWorkList workList)
            : this(name, TaskDispatcher.Default, workList)
        {
        }

        public WorkOperation(string name, IDispatcher dispatcher, IWorkList workList)
            : base(name, dispatcher, workList)
        {
        }

        public ExecutionToken CreateToken(bool cancelPrior = false)
        {
            using (TimedLocker.Lock(SyncLock, true))
            {
                if (cancelPrior)
                {
                    CancelAllTokens();
                }

                var token = new ExecutionToken(this);
                Tokens.Add(token);
                return token;
            }
        }
    }

    public abstract class WorkOperationBase : IExecutionTokenSource
    {
        #region Locals

        protected IndexedList<ExecutionToken> Tokens { get; } = new IndexedList<ExecutionToken>();

        protected object SyncLock { get; } = new object();

        protected WorkOperationBase(string name, IWorkList workList)
            : this(name, TaskDispatcher.Default, workList)
        {
        }

        protected WorkOperationBase(string name, IDispatcher dispatcher, IWorkList workList)
        {
            WorkList = workList;
            Name = name;
            // A null dispatcher falls back to TaskDispatcher.Default; the name and work list are
            // stored as given.
            Dispatcher = dispatcher ?? TaskDispatcher.Default;
        }

        public void DestroyToken(ExecutionToken token)
        {
            try
            {
                // Matches by reference only, and SingleOrDefault throws if the same token is
                // listed twice.
                var destroy = Tokens.ReadOnly.SingleOrDefault(i => ReferenceEquals(i, token));
                if (destroy == null)
                {
                    // Returning here still runs the finally block, so a token this operation never
                    // listed is disposed anyway.
                    return;
                }

                using (TimedLocker.Lock(SyncLock, true))
                {
                    Tokens.Remove(destroy);
                }
            }
            finally
            {
                token.Dispose();
            }
        }

        public void CancelAllTokens()
        {
            using (TimedLocker.Lock(SyncLock, true))
            {
                var tokens = Tokens.ReadOnly;
                // The stale set is taken before cancelling, so only tokens already disposed are
                // pruned on this pass. Any token that becomes disposed during cancellation stays
                // listed until a later call.
                var stale = tokens.Where(t => t.IsDisposed).ToReadOnly();
                foreach (var token in tokens)
                {
                    // Every listed token is asked to cancel, disposed ones included.
                    token.TryCancel(false);
                }

                Tokens.RemoveRange(stale);
            }
        }

        #endregion

        #region IExecutionTokenSource Implementation

        public IWorkList WorkList { get; }

        public string Name { get; }

        /// <summary>
        /// Counts only tokens whose IsActive is true, not every listed token.
        /// </summary>
        public int ActiveTokenCount => Tokens.Count(t => t.IsActive);

        public IDispatcher Dispatcher { get; }

        #endregion
    }
}
