/*
 * A Word section's paragraphs and tables.
 */
using OblaRo.Collections;

namespace OblaRo.Media;

public interface IWordDocumentSection
{
    IReadOnlyArray<IWordDocumentParagraph> Paragraphs { get; }
    IReadOnlyArray<IWordDocumentTable> Tables { get; }
}
