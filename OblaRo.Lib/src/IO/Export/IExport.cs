/*
 * One export job with a display name, run asynchronously under a given execution status.
 */
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.IO.Export
{
    public interface IExport
    {
        IExportContext ExportContext { get; }

        string DisplayName { get; }

        Task Export(IExecutionStatus status);
    }
}
