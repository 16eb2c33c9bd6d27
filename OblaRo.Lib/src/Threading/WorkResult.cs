/*
 * Defines work results as a common base that records a WorkResultType, set once by each subclass's
 * constructor. WorkPathResult tags itself as Path and carries a path string, and WorkStatusResult
 * tags itself as Status and carries a status string.
 */
namespace OblaRo.Threading
{
    public class WorkPathResult : WorkResult
    {
        public WorkPathResult(string path) : base(WorkResultType.Path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class WorkStatusResult : WorkResult
    {
        public WorkStatusResult(string status) : base(WorkResultType.Status)
        {
            Status = status;
        }

        public string Status { get; }
    }

    public abstract class WorkResult
    {
        protected WorkResult(WorkResultType resultType)
        {
            ResultType = resultType;
        }

        public WorkResultType ResultType { get; }
    }
}
