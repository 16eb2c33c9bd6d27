/*
 * Gathers the annotation tools' commands into one interface, each exposed as a read-only property
 * typed to that command's own interface, so a caller gets the specific command type without a
 * cast.
 */
using OblaRo.Commands.Annotations;

namespace OblaRo.Commands;

/// <summary>
///   Contains <see cref="ICommand"/> instances used by the annotation tools.
/// </summary>

public interface IAnnotationCommands
{
    /// <summary>
    /// The four arrange commands, from to-back through backward and forward to to-front.
    /// </summary>
    IArrangeToBackCommand ArrangeToBack { get; }

    IArrangeBackwardCommand ArrangeBackward { get; }

    IArrangeForwardCommand ArrangeForward { get; }

    IArrangeToFrontCommand ArrangeToFront { get; }

    IArrowToolCommand ArrowTool { get; }

    ICalloutToolCommand CalloutTool { get; }

    IDrawingToolCommand DrawingTool { get; }

    IDuplicateContextualCommand DuplicateContextual { get; }

    IEllipseToolCommand EllipseTool { get; }

    /// <summary>
    /// EraseBack and EraseBack2 are separate members, each with its own command interface.
    /// </summary>
    IEraseAllCommand EraseAll { get; }

    IEraseBackCommand EraseBack { get; }

    IEraseBack2Command EraseBack2 { get; }

    IEraseSelectedCommand EraseSelected { get; }

    IEraseContextualCommand EraseContextual { get; }

    IFilledEllipseToolCommand FilledEllipseTool { get; }

    IFilledPolygonToolCommand FilledPolygonTool { get; }

    IFilledRectangleToolCommand FilledRectangleTool { get; }

    IFreehandToolCommand FreehandTool { get; }

    IHighlightToolCommand HighlightTool { get; }

    IInvertToolCommand InvertTool { get; }

    ILineToolCommand LineTool { get; }

    IPolygonToolCommand PolygonTool { get; }

    IRectangleToolCommand RectangleTool { get; }

    IRedactToolCommand RedactTool { get; }

    ISelectToolCommand SelectTool { get; }

    ITextToolCommand TextTool { get; }

    IExhibitStickerToolCommand ExhibitStickerTool { get; }

    /// <summary>
    /// Ten color preset commands, numbered 0 through 9, are separate properties with separate
    /// interface types rather than one indexed member.
    /// </summary>
    IColorPreset0Command ColorPreset0 { get; }

    IColorPreset1Command ColorPreset1 { get; }

    IColorPreset2Command ColorPreset2 { get; }

    IColorPreset3Command ColorPreset3 { get; }

    IColorPreset4Command ColorPreset4 { get; }

    IColorPreset5Command ColorPreset5 { get; }

    IColorPreset6Command ColorPreset6 { get; }

    IColorPreset7Command ColorPreset7 { get; }

    IColorPreset8Command ColorPreset8 { get; }

    IColorPreset9Command ColorPreset9 { get; }

    /// <summary>
    /// The crop-zoom tool is listed after the color presets, apart from the other tool properties.
    /// </summary>
    ICropZoomToolCommand CropZoomTool { get; }
}
