/*
 * Carries a typed value produced by work, with the base result type set to WorkResultType.None.
 */
namespace OblaRo.Threading;


public class WorkResult<T> : WorkResult
{
    public WorkResult(T value) : base(WorkResultType.None)
    {
        Value = value;
    }


    public T Value { get; }
}
