/*
 * Disposal contract whose Dispose returns a Task, so cleanup can be awaited.
 */
using System;
using System.Threading.Tasks;

namespace OblaRo
{
    public interface IAsyncDisposable
    {
        Task Dispose();
    }
}
