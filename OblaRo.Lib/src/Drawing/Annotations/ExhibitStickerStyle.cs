/*
 * Filled style whose empty clone stays an ExhibitStickerStyle instead of becoming a plain
 * FilledStyle.
 */
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;

namespace OblaRo.Drawing.Annotations
{
    public class ExhibitStickerStyle : FilledStyle
    {
        public override Style CloneEmpty()
        {
            return new ExhibitStickerStyle();
        }
    }
}
