/*
 * Builds a PDF at an output path from image file paths or from PDF pages.
 */
using System.Collections.Generic;
using OblaRo.Threading;

namespace OblaRo.Media;

public interface IPdfBuilder
{
    void Generate(IEnumerable<string> inputImagePaths, string outputPdfPath, IExecutionStatus status);
    void Generate(IReadOnlyList<IPdfPage> pages, string outputPdfPath, IExecutionStatus status);
}
