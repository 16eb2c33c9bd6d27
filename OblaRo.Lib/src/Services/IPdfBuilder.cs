/*
 * Builds one output PDF from a sequence of image paths, reporting through status.
 */
using System.Collections.Generic;
using OblaRo.Threading;

namespace OblaRo.Services;

public interface IPdfBuilder
{
    void Generate(IEnumerable<string> inputImagePaths, string outputPdfPath, IExecutionStatus status);
}
