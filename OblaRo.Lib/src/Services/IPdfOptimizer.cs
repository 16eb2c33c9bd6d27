/*
 * Optimizes a PDF either from an input and output path or from a parameters object,
 * asynchronously, with status reporting.
 */
using System.Threading.Tasks;
using OblaRo.Media;
using OblaRo.Threading;

namespace OblaRo.Services;

public interface IPdfOptimizer
{
    Task Optimize(string inputPdfPath, string outputPdfPath, IExecutionStatus status);
    Task Optimize(PdfOptimizerParameters options, IExecutionStatus status);
}
