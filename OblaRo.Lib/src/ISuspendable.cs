/*
 * Adds an awaitable Invoke and an InvocationTask property to ICanCoalesce.
 */
using System.Threading.Tasks;

namespace OblaRo;

public interface ISuspendable<TSelf> : ICanCoalesce<TSelf> where TSelf : class
{
    Task Invoke();
    Task InvocationTask { get; }
}
