/*
 * A reference-counted PDF file. It is opened and closed explicitly, and it gives its pages and
 * page count on request.
 */
using System.Threading;
using OblaRo.IO;

namespace OblaRo.Media;

public interface IPdfDocument : IFile, IReferenceCounter
{
    void Open(CancellationToken token);
    void Close();
    IPdfPage GetPage(int pageNumber, CancellationToken token = default);
    int GetPageCount(CancellationToken token = default);
    IMediaContext MediaContext { get; }
}
