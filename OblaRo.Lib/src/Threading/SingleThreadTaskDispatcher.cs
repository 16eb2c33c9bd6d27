/*
 * Task dispatcher bound to its own single-thread scheduler; it exposes that scheduler with its
 * concrete type and passes ThreadId reads and writes straight through to it.
 */
using System.Threading.Tasks;

using OblaRo.Extensions;
using OblaRo.Services;

namespace OblaRo.Threading
{
    public sealed class SingleThreadTaskDispatcher : TaskDispatcher
    {
        public SingleThreadTaskDispatcher (TaskCreationOptions options = TaskCreationOptions.None)
            :base (new SingleThreadTaskScheduler (), TaskCreationOptions.None)
        {}

        /// <summary>
        /// Hides the base property; the cast holds because the constructor supplies this scheduler
        /// type.
        /// </summary>
        public new SingleThreadTaskScheduler Scheduler => (SingleThreadTaskScheduler) base.Scheduler;

        public int ThreadId
        {
            get => Scheduler.ThreadId;
            set => Scheduler.ThreadId = value;
        }
    }
}
