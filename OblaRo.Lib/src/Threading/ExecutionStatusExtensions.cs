/*
 * Extension helpers for execution hints and statuses: flag tests on ExecutionHint, narrowing a
 * status to a sub-range of its progress, cancellation checks, and percent computed from counts.
 */
using System;
using System.Diagnostics;

using OblaRo.Services;

namespace OblaRo.Threading
{
    public static class ExecutionStatusExtensions
    {
        public static bool IsLongRunning (this ExecutionHint h) => h.HasFlag (ExecutionHint.IsLongRunning);
        public static bool HasResults (this ExecutionHint h) => h.HasFlag (ExecutionHint.HasResults);

        [DebuggerStepThrough]
        public static IExecutionStatus ToRange (this IExecutionStatus s, double percent)
            => ToRange (s, (float) percent);

        /// <summary>
        /// Starts the range at the current progress. Example: at 0.4 with percent 0.2, the scope
        /// covers 0.4 to 0.6, so setting the scope to 0.5 moves the status to 0.5.
        /// </summary>
        [DebuggerStepThrough]
        public static IExecutionStatus ToRange (this IExecutionStatus s, float percent)
        {
            var b = s.PercentComplete;
            return ToRange (s, new Range (b, b + percent));
        }
        
        [DebuggerStepThrough]
        public static IExecutionStatus ToRange (this IExecutionStatus s, float beginPercent, float endPercent)
            => ToRange (s, new Range (beginPercent, endPercent));

        /// <summary>
        /// A range only 0.0001 wide, so progress reported inside it barely moves the owning status.
        /// </summary>
        [DebuggerStepThrough]
        public static IExecutionStatus ToEmptyRange (this IExecutionStatus s)
            => ToRange (s, 0.0001f);

        [DebuggerStepThrough]
        public static IExecutionStatus ToRemaining (this IExecutionStatus s)
            => ToRange (s, new Range (s.PercentComplete, 1));
        
        [DebuggerStepThrough]
        public static IExecutionStatus ToRange (this IExecutionStatus s, Range range)
            => new ExecutionStatusProgressScope (s, range);

        [DebuggerStepThrough]
        public static void ThrowIfCancellationRequested (this IExecutionStatus s)
            => s.CancellationToken.ThrowIfCancellationRequested ();
        
        /// <summary>
        /// Casts to float first so that, for example, 3 of 4 gives 0.75 rather than the integer
        /// division result 0.
        /// </summary>
        [DebuggerStepThrough]
        public static void SetPercentComplete (this IExecutionStatus s, int completed, int total)
            => SetPercentComplete (s, (float) completed, total);

        /// <summary>
        /// A total of zero counts as finished and yields 1; otherwise the ratio is clamped to 0..1,
        /// so 5 of 4 gives 1.
        /// </summary>
        [DebuggerStepThrough]
        public static void SetPercentComplete (this IExecutionStatus s, float completed, float total = 1.0f)
            => s.PercentComplete = total == 0 ? 1.0f : Math.Min (1, Math.Max (0, completed / total));
    }
}
