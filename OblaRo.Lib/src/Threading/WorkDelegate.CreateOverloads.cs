/*
 * Offers one overloaded Create factory per delegate shape, each wrapping the delegate in a
 * matching WorkDelegate subclass that implements Invoke. The shapes vary in three ways:
 * synchronous or Task-returning, with or without a typed input, and with or without an output. The
 * case-scoped forms also take an ICaseContext, which is passed to the wrapper together with the
 * delegate. In those forms the context is also a delegate parameter, placed between the input and
 * the status.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Services;

namespace OblaRo.Threading
{
    public abstract class WorkDelegate
    {
        /// <summary>
        /// Every wrapper runs through this single entry point, which takes the untyped WorkInput
        /// plus the status object and yields a WorkOutput asynchronously.
        /// </summary>
        public abstract Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status);

        public static WorkAction Create(Action<IExecutionStatus> action)
        {
            return new WorkAction(action);
        }

        public static WorkActionAsync Create(Func<IExecutionStatus, Task> asyncAction)
        {
            return new WorkActionAsync(asyncAction);
        }

        /// <summary>
        /// TOutput is inferred from what the lambda returns.
        /// </summary>
        public static WorkFunc<TOutput> Create<TOutput>(Func<IExecutionStatus, TOutput> func)
        {
            return new WorkFunc<TOutput>(func);
        }

        public static WorkFuncAsync<TOutput> Create<TOutput>(Func<IExecutionStatus, Task<TOutput>> asyncFunc)
        {
            return new WorkFuncAsync<TOutput>(asyncFunc);
        }

        /// <summary>
        /// C# cannot infer TInput from an untyped lambda parameter, so callers need either an
        /// explicitly typed lambda parameter or an explicit type argument here.
        /// </summary>
        public static WorkAction<TInput> Create<TInput>(Action<TInput, IExecutionStatus> action)
        {
            return new WorkAction<TInput>(action);
        }

        public static WorkActionAsync<TInput> Create<TInput>(Func<TInput, IExecutionStatus, Task> asyncAction)
        {
            return new WorkActionAsync<TInput>(asyncAction);
        }

        public static WorkFunc<TInput, TOutput> Create<TInput, TOutput>(Func<TInput, IExecutionStatus, TOutput> func)
        {
            return new WorkFunc<TInput, TOutput>(func);
        }

        public static WorkFuncAsync<TInput, TOutput> Create<TInput, TOutput>(
            Func<TInput, IExecutionStatus, Task<TOutput>> asyncFunc)
        {
            return new WorkFuncAsync<TInput, TOutput>(asyncFunc);
        }

        public static CaseScopedWorkAction Create(Action<ICaseContext, IExecutionStatus> action, ICaseContext caseContext)
        {
            return new CaseScopedWorkAction(action, caseContext);
        }

        public static CaseScopedWorkActionAsync Create(Func<ICaseContext, IExecutionStatus, Task> asyncAction,
            ICaseContext caseContext)
        {
            return new CaseScopedWorkActionAsync(asyncAction, caseContext);
        }

        public static CaseScopedWorkFunc<TOutput> Create<TOutput>(Func<ICaseContext, IExecutionStatus, TOutput> func,
            ICaseContext caseContext)
        {
            return new CaseScopedWorkFunc<TOutput>(func, caseContext);
        }

        public static CaseScopedWorkFuncAsync<TOutput> Create<TOutput>(
            Func<ICaseContext, IExecutionStatus, Task<TOutput>> asyncFunc, ICaseContext caseContext)
        {
            return new CaseScopedWorkFuncAsync<TOutput>(asyncFunc, caseContext);
        }

        public static CaseScopedWorkAction<TInput> Create<TInput>(Action<TInput, ICaseContext, IExecutionStatus> action,
            ICaseContext caseContext)
        {
            return new CaseScopedWorkAction<TInput>(action, caseContext);
        }

        public static CaseScopedWorkActionAsync<TInput> Create<TInput>(
            Func<TInput, ICaseContext, IExecutionStatus, Task> asyncAction, ICaseContext caseContext)
        {
            return new CaseScopedWorkActionAsync<TInput>(asyncAction, caseContext);
        }

        /// <summary>
        /// Arguments run input, context, status, which is the order used by every case-scoped
        /// overload that takes an input.
        /// </summary>
        public static CaseScopedWorkFunc<TInput, TOutput> Create<TInput, TOutput>(
            Func<TInput, ICaseContext, IExecutionStatus, TOutput> func, ICaseContext caseContext)
        {
            return new CaseScopedWorkFunc<TInput, TOutput>(func, caseContext);
        }

        public static CaseScopedWorkFuncAsync<TInput, TOutput> Create<TInput, TOutput>(
            Func<TInput, ICaseContext, IExecutionStatus, Task<TOutput>> asyncFunc, ICaseContext caseContext)
        {
            return new CaseScopedWorkFuncAsync<TInput, TOutput>(asyncFunc, caseContext);
        }
    }
}
