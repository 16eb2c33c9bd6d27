/*
 * Text drawing that carries an exhibit label field, set once in the constructor and read-only
 * afterwards.
 */
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Drawing.Annotations
{
    public class ExhibitStickerTextDrawing : TextDrawing
    {
        public ExhibitStickerTextDrawing(ExhibitLabelField field)
        {
            Field = field;
        }

        public ExhibitLabelField Field { get; }
    }
}
