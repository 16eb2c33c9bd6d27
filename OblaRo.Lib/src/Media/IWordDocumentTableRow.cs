/*
 * A table row as a list of paragraphs.
 */
using OblaRo.Collections;

namespace OblaRo.Media;

public interface IWordDocumentTableRow
{
    IReadOnlyArray<IWordDocumentParagraph> Paragraphs { get; }
}
