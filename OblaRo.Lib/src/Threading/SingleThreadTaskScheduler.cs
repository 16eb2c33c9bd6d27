using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Threading
{
    /// <summary>
    /// Runs every task queued to it, one at a time and in order, on one background thread of its
    /// own.
    /// </summary>
    public sealed class SingleThreadTaskScheduler : TaskScheduler, IDisposable
    {
        private readonly BlockingCollection<Task> _tasks = new BlockingCollection<Task> ();
        private readonly Thread _thread;

        public SingleThreadTaskScheduler ()
        {
            _thread = new Thread (Run) { IsBackground = true, Name = nameof (SingleThreadTaskScheduler) };
            ThreadId = _thread.ManagedThreadId;
            _thread.Start ();
        }

        /// <summary>
        /// The managed id of the thread the tasks run on.
        /// </summary>
        public int ThreadId { get; set; }

        public override int MaximumConcurrencyLevel => 1;

        /// <summary>
        /// Stops taking tasks; those already queued still run.
        /// </summary>
        public void Dispose ()
        {
            _tasks.CompleteAdding ();
        }

        protected override void QueueTask (Task task)
        {
            _tasks.Add (task);
        }

        /// <summary>
        /// Only the scheduler's own thread runs a task inline.
        /// </summary>
        protected override bool TryExecuteTaskInline (Task task, bool taskWasPreviouslyQueued)
        {
            return Thread.CurrentThread.ManagedThreadId == ThreadId && TryExecuteTask (task);
        }

        protected override IEnumerable<Task> GetScheduledTasks ()
        {
            return _tasks.ToArray ();
        }

        private void Run ()
        {
            foreach (var task in _tasks.GetConsumingEnumerable ())
            {
                TryExecuteTask (task);
            }
        }
    }
}
