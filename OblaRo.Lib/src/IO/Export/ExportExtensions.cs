using System.Threading.Tasks;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.IO.Export
{
    public static class ExportExtensions
    {
        /// <summary>
        /// Shorthand for export without execution status parameter.
        /// </summary>
        public static Task Export(this IExport export)
        {
            // ExecutionStatus.None lets callers without progress reporting export without building
            // a status object.
            return export.Export(ExecutionStatus.None);
        }
    }
}
