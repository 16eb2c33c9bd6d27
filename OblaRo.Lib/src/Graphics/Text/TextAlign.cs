/*
 * Three horizontal alignments for text: left, centered or right.
 */
namespace OblaRo.Graphics.Text
{
    public enum TextAlign
    {
        Left,
        Center,
        Right
    }
}
