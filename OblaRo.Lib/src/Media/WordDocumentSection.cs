/*
 * Word section keeping its paragraphs and tables as separate lists, both starting empty rather
 * than null.
 */
using OblaRo.Collections;

namespace OblaRo.Media
{
    public class WordDocumentSection : IWordDocumentSection
    {
        public IReadOnlyArray<IWordDocumentParagraph> Paragraphs { get; set; } = ReadOnlyArray<IWordDocumentParagraph>.Empty;
        public IReadOnlyArray<IWordDocumentTable> Tables { get; set; } = ReadOnlyArray<IWordDocumentTable>.Empty;
    }
}
