/*
 * Event data that reads cancellation, percent complete and message live from the wrapped status on
 * each access, so the values can change after the event is raised.
 */
using OblaRo.Services;

namespace OblaRo.Threading
{
    public class ExecutionProgressEventArgs
    {
        public ExecutionProgressEventArgs (IExecutionStatus status)
        {
            Status = status;
        }

        private IExecutionStatus Status { get; }

        public bool IsCancellationRequested => Status.CancellationToken.IsCancellationRequested;
        public float PercentComplete => Status.PercentComplete;
        public string Message => Status.Message;
    }
}
