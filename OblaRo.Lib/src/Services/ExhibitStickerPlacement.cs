/*
 * Immutable bundle that carries everything needed to place one exhibit sticker: the document, the
 * sticker settings and sticker, the case name, and the document's index.
 */
using OblaRo.Drawing.Annotations;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.Services;

public class ExhibitStickerPlacement
{
    /// <summary>
    /// Creates the sticker from the settings using the text metrics provider, then delegates to the
    /// full constructor.
    /// </summary>
    public ExhibitStickerPlacement(Document doc, ExhibitStickerSettings settings, string caseName, int docIndex, ITextMetricsProvider tp)
        : this(doc, settings, settings.CreateSticker(tp), caseName, docIndex)
    {
    }

    public ExhibitStickerPlacement(Document doc, ExhibitStickerSettings settings, ExhibitSticker sticker, string caseName, int docIndex)
    {
        Document = doc;
        Settings = settings;
        Sticker = sticker;
        CaseName = caseName;
        DocumentIndex = docIndex;
    }

    public string CaseName { get; }
    public int DocumentIndex { get; }
    public Document Document { get; }
    public ExhibitSticker Sticker { get; }
    public ExhibitStickerSettings Settings { get; }
}
