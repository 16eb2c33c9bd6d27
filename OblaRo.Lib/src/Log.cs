/*
 * A static logging facade. Initialize stores one ILogger, and Message, Info, Warning, Error and
 * the Handle extension all pass through MessageInternal. MessageInternal checks IsEnabled, wraps
 * the text with the caller's member, file and line into a LogMessage, and hands it to the logger
 * without waiting. Until Initialize runs, IsEnabled returns false, so those calls log nothing.
 * Separately, DebugOut writes timestamped lines to the debugger output, and ToFileInternal appends
 * tab-separated lines to a file, retrying while the file is busy.
 */
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using System.Runtime.CompilerServices;

namespace OblaRo
{
    public static class Log
    {
        static ILogger? _instance;

        public static bool Verbose { get; set; }

        public static void Initialize(ILogger logger)
        {
            _instance = logger;
        }

        public static void StdOut(string message) => Console.WriteLine(message);

        public static void ToFile(string message, TimeSpan duration, string instanceId, string path)
        {
            ToFile(message, null, duration, instanceId, path);
        }

        public static void ToFile(string message, string detail, string instanceId, string path)
        {
            ToFile(message, detail, null, instanceId, path);
        }

        public static void ToFile(string message, string detail, TimeSpan? duration, string instanceId, string path)
        {
        }

        static void ToFileInternal(string message, string detail, TimeSpan? duration, string instanceId, string path)
        {
            var host = Environment.MachineName;

            var success = false;

            var now = DateTime.Now;
            var time = $"[{now.Hour:00}:{now.Minute:00}:{now.Second:00}.{now.Millisecond:000}]";
            // N0 rounds to whole milliseconds with group separators, e.g. 1234.6 ms becomes 1,235
            // ms under an en-US culture; with no duration the column stays empty, so the tab
            // layout keeps its six fields.
            var durationStr = duration == null ? string.Empty : $"{duration?.TotalMilliseconds:N0} ms";
            var logLine = $"{time}\t{host}\t{message}\t{detail}\t{durationStr}\t{instanceId}";

            // Allows up to 21 attempts (retryCount runs from 20 down to 0), with a 50 ms wait
            // after each IOException, so a busy file is retried for roughly a second before giving
            // up.
            for (int retryCount = 20; retryCount >= 0 && !success; retryCount--)
            {
                try
                {
                    lock (_instance)
                    {
                        // OpenOrCreate plus the seek to the end appends to an existing file;
                        // FileShare.Read lets others read the file while it is being written.
                        using var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                        file.Seek(0, SeekOrigin.End);
                        using var w = file.CreateTextWriter(false);

                        w.WriteLine(logLine);

                        // Flushing the writer and then the stream pushes the line into the file
                        // before success is set and the lock is released.
                        w.Flush();
                        file.Flush();

                        success = true;
                    }
                }
                catch (IOException)
                {
                    DebugOut($"Retry Log.ToFile() in 50ms ({11 - retryCount})...");
                    Thread.Sleep(50);
                }
            }

            if (!success)
            {
                DebugOut("Failed to log: " + message);
                return;
            }
            else DebugOut("Logged: " + message);
        }

        public static void DebugOut(string message, string? meta = null)
        {
            var now = DateTime.Now;
            var time = $"[{now.ToString("HH:mm:ss.fff")}]";
            System.Diagnostics.Debug.WriteLine(meta is null ? $"{time} {message}" : $"{time} {message} {meta}");
        }

        public static void Message(string message, string? details, LogLevel level, LogAspect feature = LogAspect.General, bool suppressDialog = false, [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
        {
            // The returned task is not awaited; HandleFaulted is attached so its outcome is dealt
            // with there rather than by the caller.
            _ = MessageInternal(message, details, level, feature, suppressDialog, memberName, sourceFilePath, sourceLineNumber).HandleFaulted();
        }

        public static void Info(string message, LogAspect feature = LogAspect.General, [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
        {
            _ = MessageInternal(message, null, LogLevel.Information, feature, false, memberName, sourceFilePath, sourceLineNumber).HandleFaulted();
        }

        public static void Warning(string message, LogAspect feature = LogAspect.General, string? details = null, [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
        {
            _ = MessageInternal(message, details, LogLevel.Warning, feature, false, memberName, sourceFilePath, sourceLineNumber).HandleFaulted();
        }

        public static void Error(string message, LogAspect feature = LogAspect.General, string? details = null, [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
        {
            _ = MessageInternal(message, details, LogLevel.Error, feature, false, memberName, sourceFilePath, sourceLineNumber).HandleFaulted();
        }

        public static void Handle(this Exception exception, LogAspect feature = LogAspect.General, bool suppressDialog = false, [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
        {
            // Unwrap runs first so that both the cancellation check and the logged text use the
            // inner exception; cancellations are dropped, not logged.
            var ex = exception.Unwrap();

            if (ex is OperationCanceledException)
            {
                return;
            }

            // ex.Message becomes the headline and ex.ToString(), which includes the stack trace,
            // becomes the details.
            _ = MessageInternal(ex.Message, ex.ToString(), LogLevel.Error, feature, suppressDialog, memberName, sourceFilePath, sourceLineNumber).HandleFaulted();
        }

        public static bool IsEnabled(LogLevel level, LogAspect aspect) => _instance?.IsEnabled(level, aspect) ?? false;

        /// <summary>
        /// The dimension that is not given is passed as null, leaving the ILogger to judge an
        /// unspecified level or aspect.
        /// </summary>
        public static bool IsEnabled(LogLevel level) => _instance?.IsEnabled(level, null) ?? false;

        public static bool IsEnabled(LogAspect aspect) => _instance?.IsEnabled(null, aspect) ?? false;

        static async Task<LogMessage?> MessageInternal(string message, string? details, LogLevel level, LogAspect feature, bool suppressDialog, string? memberName, string? sourceFilePath, int sourceLineNumber)
        {
            // Checked before the LogMessage is built, so a disabled level or aspect costs no
            // allocation.
            if (!IsEnabled(level, feature))
            {
                return null;
            }

            var m = new LogMessage(message, details, level, feature, memberName, sourceFilePath, sourceLineNumber);
            _ = await MessageInternal(m, suppressDialog);
            return m;
        }

        static Task<LogMessage> MessageInternal(LogMessage message, bool suppressDialog = false)
        {
            // The completed task returned below does not wait for the logger, and a null _instance
            // simply skips delivery.
            _= _instance?.Message(message, suppressDialog).HandleFaulted();
            return Task.FromResult(message);
        }
    }
}
