/*
 * One paragraph's text from a Word document.
 */
namespace OblaRo.Media;

public interface IWordDocumentParagraph
{
    string Text { get; }
}
