/*
 * Logs an exception through Log.Handle with a call on the exception itself; unless given
 * explicitly, the caller-info attributes supply the calling member, file and line.
 */
using System.Runtime.CompilerServices;

namespace OblaRo.Extensions;

public static class ExceptionLogExtensions
{
    /// <summary>
    /// Logs the exception as <see cref="Log.Handle"/> does.
    /// </summary>
    public static void Handle(this Exception exception, LogAspect feature = LogAspect.General, bool suppressDialog = false,
        [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
        => Log.Handle(exception, feature, suppressDialog, memberName, sourceFilePath, sourceLineNumber);
}
