using System.Reflection;

namespace OblaRo.Extensions;

public static class ExceptionExtensions
{
    /// <summary>
    /// The exception inside the wrappers that tasks and reflection put around it: an aggregate of
    /// one exception, or a target invocation.
    /// </summary>
    public static Exception Unwrap(this Exception exception)
    {
        while (true)
        {
            switch (exception)
            {
                case AggregateException { InnerExceptions.Count: 1 } aggregate:
                    exception = aggregate.InnerExceptions[0];
                    continue;
                case TargetInvocationException { InnerException: not null } invocation:
                    exception = invocation.InnerException;
                    continue;
                default:
                    return exception;
            }
        }
    }

    /// <summary>
    /// One exception for a list of errors: the error itself when there is one, an
    /// <see cref="AggregateException"/> of them all when there are more, null when there are none.
    /// </summary>
    public static Exception? ToException(this IReadOnlyList<Exception> errors) =>
        errors.Count switch
        {
            0 => null,
            1 => errors[0],
            _ => new AggregateException(errors)
        };

    /// <summary>
    /// Hands the exception to the log as <see cref="Log.Handle"/> does.
    /// </summary>
    public static void Handle(this Exception exception, LogAspect feature = LogAspect.General, bool suppressDialog = false,
        [System.Runtime.CompilerServices.CallerMemberName] string? memberName = null,
        [System.Runtime.CompilerServices.CallerFilePath] string? sourceFilePath = null,
        [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
        => Log.Handle(exception, feature, suppressDialog, memberName, sourceFilePath, sourceLineNumber);
}
