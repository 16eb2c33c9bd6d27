/*
 * Named source giving access to a work list and a dispatcher, and able to destroy an
 * ExecutionToken.
 */
namespace OblaRo.Threading;

public interface IExecutionTokenSource
{
    void DestroyToken(ExecutionToken token);

    string Name { get; }
    IWorkList WorkList { get; }
    IDispatcher Dispatcher { get; }
}
