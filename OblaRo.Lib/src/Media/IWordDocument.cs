/*
 * A reference-counted Word document whose sections, tables, paragraphs and text are each read with
 * a progress status.
 */
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Media;

public interface IWordDocument : IFile, IReferenceCounter
{
    IReadOnlyArray<IWordDocumentSection> GetSections(IExecutionStatus status);
    IReadOnlyArray<IWordDocumentTable> GetTables(IExecutionStatus status);
    IReadOnlyArray<IWordDocumentParagraph> GetParagraphs(IExecutionStatus status);
    string GetText(IExecutionStatus status);
}
