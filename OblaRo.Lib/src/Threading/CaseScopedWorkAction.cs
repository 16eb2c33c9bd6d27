/*
 * Adapts plain delegates that take a case context and an execution status into work delegates, in
 * eight shapes: with or without a typed input, returning nothing or a value, synchronous or
 * task-based. Each class keeps its delegate and hands it the CaseContext fixed at construction.
 * The overridden Invoke serves the generic work path. It unwraps a WorkInput<TInput> where there
 * is an input, and wraps any result in a WorkOutput. The extra typed Invoke overload calls the
 * delegate directly, with no WorkInput or WorkOutput wrapping.
 */
using System;
using System.Threading.Tasks;

using OblaRo.Services;

namespace OblaRo.Threading
{
    public class CaseScopedWorkAction : CaseScopedWorkDelegate
    {
        private readonly Action<ICaseContext, IExecutionStatus> _action;

        public CaseScopedWorkAction (Action<ICaseContext, IExecutionStatus> action, ICaseContext caseContext)
            :base (caseContext)
        {
            _action = action;
        }

        /// <summary>
        /// Not async, so an exception from the action reaches the caller at once instead of being
        /// stored in the returned task; on success an already prepared output task comes back.
        /// </summary>
        public override Task<WorkOutput> Invoke (WorkInput input, IExecutionStatus status)
        {
            _action (CaseContext, status);
            return WorkOutput.CreateTask ();
        }

        public void Invoke (IExecutionStatus status)
        {
            _action (CaseContext, status);
        }
    }

    public class CaseScopedWorkActionAsync : CaseScopedWorkDelegate
    {
        private readonly Func<ICaseContext, IExecutionStatus, Task> _asyncAction;

        public CaseScopedWorkActionAsync (Func<ICaseContext, IExecutionStatus, Task> asyncAction, ICaseContext caseContext)
            :base (caseContext)
        {
            _asyncAction = asyncAction;
        }

        /// <summary>
        /// Awaits the action and then returns WorkOutput.Empty, so callers of the generic path get
        /// no value; an exception from the action surfaces through the returned task.
        /// </summary>
        public override async Task<WorkOutput> Invoke (WorkInput input, IExecutionStatus status)
        {
            await _asyncAction (CaseContext, status);
            return WorkOutput.Empty;
        }

        public Task Invoke (IExecutionStatus status)
        {
            return _asyncAction (CaseContext, status);
        }
    }

    public class CaseScopedWorkFunc<TOutput> : CaseScopedWorkDelegate
    {
        private readonly Func<ICaseContext, IExecutionStatus, TOutput> _func;

        public CaseScopedWorkFunc (Func<ICaseContext, IExecutionStatus, TOutput> func, ICaseContext caseContext)
            :base (caseContext)
        {
            _func = func;
        }
        
        /// <summary>
        /// The delegate runs synchronously inside this async method, so its exceptions end up in
        /// the returned task rather than being thrown on the call; the value is wrapped through
        /// WorkOutput.CreateTask and awaited.
        /// </summary>
        public override async Task<WorkOutput> Invoke (WorkInput input, IExecutionStatus status)
        {
            return await WorkOutput.CreateTask<TOutput>(_func (CaseContext, status));
        }

        public TOutput Invoke (IExecutionStatus status)
        {
            return _func (CaseContext, status);
        }
    }

    public class CaseScopedWorkFuncAsync<TOutput> : CaseScopedWorkDelegate
    {
        private readonly Func<ICaseContext, IExecutionStatus, Task<TOutput>> _func;

        public CaseScopedWorkFuncAsync (Func<ICaseContext, IExecutionStatus, Task<TOutput>> func, ICaseContext caseContext)
            :base (caseContext)
        {
            _func = func;
        }

        public override async Task<WorkOutput> Invoke (WorkInput input, IExecutionStatus status)
        {
            // The delegate's task is awaited before wrapping, so if it faults or is cancelled that
            // outcome propagates and no output is created.
            return WorkOutput.Create<TOutput>(await _func (CaseContext, status));
        }

        public Task<TOutput> Invoke (IExecutionStatus status)
        {
            return _func (CaseContext, status);
        }
    }

    public class CaseScopedWorkAction<TInput> : CaseScopedWorkDelegate
    {
        private readonly Action<TInput, ICaseContext, IExecutionStatus> _action;

        public CaseScopedWorkAction (Action<TInput, ICaseContext, IExecutionStatus> action, ICaseContext caseContext)
            :base (caseContext)
        {
            _action = action;
        }

        public override Task<WorkOutput> Invoke (WorkInput input, IExecutionStatus status)
        {
            // The input must be a WorkInput<TInput>; any other WorkInput, or null, gives null from
            // the as cast, and the guard rejects it before the action runs.
            var t = input as WorkInput<TInput>;
            Guard.IsNotNull (t);

            _action (t.Value, CaseContext, status);
            return WorkOutput.CreateTask ();
        }

        /// <summary>
        /// Passes the typed value straight to the action, skipping the WorkInput wrapper used by
        /// the generic path.
        /// </summary>
        public void Invoke (TInput input, IExecutionStatus status)
        {
            _action (input, CaseContext, status);
        }
    }

    public class CaseScopedWorkActionAsync<TInput> : CaseScopedWorkDelegate
    {
        private readonly Func<TInput, ICaseContext, IExecutionStatus, Task> _asyncAction;

        public CaseScopedWorkActionAsync (Func<TInput, ICaseContext, IExecutionStatus, Task> asyncAction, ICaseContext caseContext)
            :base (caseContext)
        {
            _asyncAction = asyncAction;
        }

        public override async Task<WorkOutput> Invoke (WorkInput input, IExecutionStatus status)
        {
            var t = input as WorkInput<TInput>;
            Guard.IsNotNull (t);

            await _asyncAction (t.Value, CaseContext, status);
            return WorkOutput.Empty;
        }

        public Task Invoke (TInput input, IExecutionStatus status)
        {
            return _asyncAction (input, CaseContext, status);
        }
    }

    public class CaseScopedWorkFunc<TInput, TOutput> : CaseScopedWorkDelegate
    {
        private readonly Func<TInput, ICaseContext, IExecutionStatus, TOutput> _func;

        public CaseScopedWorkFunc (Func<TInput, ICaseContext, IExecutionStatus, TOutput> func, ICaseContext caseContext)
            :base (caseContext)
        {
            _func = func;
        }
        
        public override async Task<WorkOutput> Invoke (WorkInput input, IExecutionStatus status)
        {
            var t = input as WorkInput<TInput>;
            Guard.IsNotNull (t);

            return await WorkOutput.CreateTask<TOutput> (_func (t.Value, CaseContext, status));
        }

        public TOutput Invoke (TInput input, IExecutionStatus status)
        {
            return _func (input, CaseContext, status);
        }
    }

    public class CaseScopedWorkFuncAsync<TInput, TOutput> : CaseScopedWorkDelegate
    {
        private readonly Func<TInput, ICaseContext, IExecutionStatus, Task<TOutput>> _func;

        public CaseScopedWorkFuncAsync (Func<TInput, ICaseContext, IExecutionStatus, Task<TOutput>> func, ICaseContext caseContext)
            :base (caseContext)
        {
            _func = func;
        }

        public override async Task<WorkOutput> Invoke (WorkInput input, IExecutionStatus status)
        {
            var t = input as WorkInput<TInput>;
            Guard.IsNotNull (t);

            return WorkOutput.Create<TOutput>(await _func (t.Value, CaseContext, status));
        }

        public Task<TOutput> Invoke (TInput input, IExecutionStatus status)
        {
            // Returns the delegate's task unawaited, so the caller observes its completion and
            // faults directly.
            return _func (input, CaseContext, status);
        }
    }
}
