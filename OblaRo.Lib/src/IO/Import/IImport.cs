/*
 * One import job with a display name, run asynchronously under an execution status.
 */
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.IO.Import
{
    public interface IImport
    {
        IImportContext ImportContext { get; }

        string DisplayName { get; }

        Task Import(IExecutionStatus status);
    }
}
