/*
 * Plain-text Word paragraph. ToString yields its text, or empty when the text is null.
 */
namespace OblaRo.Media
{
    public class WordDocumentParagraph : IWordDocumentParagraph
    {
        public override string ToString() => Text ?? string.Empty;

        public string Text { get; set; } = string.Empty;
    }
}
