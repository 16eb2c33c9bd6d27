/*
 * Word table row made of paragraphs. ToString joins their texts with single spaces inside braces,
 * for example "{a b}".
 */
using OblaRo.Collections;
using System.Linq;

namespace OblaRo.Media
{
    public class WordDocumentTableRow : IWordDocumentTableRow
    {
        public override string ToString()
            => "{" + string.Join(" ", Paragraphs.Select(p => p.Text)) + "}";

        public IReadOnlyArray<IWordDocumentParagraph> Paragraphs { get; set; } = ReadOnlyArray<IWordDocumentParagraph>.Empty;
    }
}
