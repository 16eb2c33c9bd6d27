/*
 * Task scheduler that runs every task synchronously on whichever thread queues or inlines it, so
 * no task is ever held in a queue.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Threading
{
    /// <remarks>
    /// https://devblogs.microsoft.com/pfxteam/implementing-a-simple-taskscheduler/
    /// </remarks>
    public sealed class CurrentThreadTaskScheduler : TaskScheduler
    {
        public static CurrentThreadTaskScheduler Default { get; } = new CurrentThreadTaskScheduler ();
        
        protected override void QueueTask (Task task)
        {
            TryExecuteTask (task);
        }

        protected override bool TryExecuteTaskInline (Task task, bool taskWasPreviouslyQueued)
        {
            return TryExecuteTask (task);
        }

        protected override IEnumerable<Task> GetScheduledTasks ()
        {
            // Empty because QueueTask executes each task at once and keeps no list.
            return Enumerable.Empty<Task>();
        }

        /// <summary>
        /// Reported as 1, since each task runs on the thread that queued it rather than on a pool.
        /// </summary>
        public override int MaximumConcurrencyLevel => 1;
    }
}
