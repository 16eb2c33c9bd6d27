/*
 * Carries canvas tool choices and per-annotation style settings between a CanvasToolSettings
 * object and an XML form serialized under the type name PresentationToolSettings. The constructor
 * snapshots each active tool into a ValueDto and wraps each annotation settings group in an
 * AnnotationSettingsDto. CopyTo later writes back only the values the DTO actually holds, so
 * anything absent from the stored XML leaves the destination's current value in place. While
 * writing back, the destination's CanChangeTool flag is held false and is restored in a finally
 * block.
 */
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Dto;

[XmlType("PresentationToolSettings")]
public class PresentationToolSettingsDto : DataTransferObject<CanvasToolSettings>
{
    #region [ Constructors ]

    public PresentationToolSettingsDto() { }

    /// <summary>
    /// Requires a non-null s, since every member of s is read without a guard.
    /// </summary>
    public PresentationToolSettingsDto(CanvasToolSettings s)
    {
        // Dto.Create wraps each tool value in a ValueDto<CanvasTool>, the form CopyTo later
        // unpacks with TryGetValue.
        Tool                   = Dto.Create(s.Tool);
        ActiveZoomTool         = Dto.Create(s.ActiveZoomTool);
        ActiveRectangleTool    = Dto.Create(s.ActiveRectangleTool);
        ActiveEllipseTool      = Dto.Create(s.ActiveEllipseTool);
        ActivePolygonTool      = Dto.Create(s.ActivePolygonTool);
        ActiveLineTool         = Dto.Create(s.ActiveLineTool);
        ActiveBlurTool         = Dto.Create(s.ActiveBlurTool);
        MostRecentDrawingTool  = Dto.Create(s.MostRecentDrawingTool);
        CalloutSettings        = new AnnotationSettingsDto(s.CalloutSettings);

        HighlightSettings      = new AnnotationSettingsDto(s.HighlightSettings);
        RectangleSettings      = new AnnotationSettingsDto(s.RectangleSettings);
        EllipseSettings        = new AnnotationSettingsDto(s.EllipseSettings);
        PolygonSettings        = new AnnotationSettingsDto(s.PolygonSettings);
        FilledRectangleSettings= new AnnotationSettingsDto(s.FilledRectangleSettings);
        FilledEllipseSettings  = new AnnotationSettingsDto(s.FilledEllipseSettings);
        FilledPolygonSettings  = new AnnotationSettingsDto(s.FilledPolygonSettings);
        RedactSettings         = new AnnotationSettingsDto(s.RedactSettings);
        ArrowSettings          = new AnnotationSettingsDto(s.ArrowSettings);
        FreehandSettings       = new AnnotationSettingsDto(s.FreehandSettings);
        LineSettings           = new AnnotationSettingsDto(s.LineSettings);
        BlurSettings           = new AnnotationSettingsDto(s.BlurSettings);
        TextSettings           = new AnnotationSettingsDto(s.TextSettings);
    }

    #endregion
    #region [ Overrides ]

    /// <summary>
    /// Writes the DTO back into an existing CanvasToolSettings: first the active tools, then each
    /// annotation settings group, with tool changes switched off for the whole copy.
    /// </summary>
    public override void CopyTo(CanvasToolSettings destination, bool deepCopy = false)
    {
        Tool = null;

        // Set before the try so that the finally block below always has a matching reset; if any
        // nested CopyTo throws, CanChangeTool is still turned back on before the exception leaves
        // this method.
        destination.CanChangeTool = false;

        try
        {
            if(destination is not null)
            {
                // Each tool is assigned only when TryGetValue reports a stored value; otherwise
                // the destination keeps the tool it already had.
                if(ActiveZoomTool.TryGetValue(out var activeZoomTool))
                    destination.ActiveZoomTool = activeZoomTool;

                if(ActiveRectangleTool.TryGetValue(out var activeRectangleTool))
                    destination.ActiveRectangleTool = activeRectangleTool;

                if(ActiveEllipseTool.TryGetValue(out var activeEllipseTool))
                    destination.ActiveEllipseTool = activeEllipseTool;

                if(ActivePolygonTool.TryGetValue(out var activePolygonTool))
                    destination.ActivePolygonTool = activePolygonTool;

                if(ActiveLineTool.TryGetValue(out var activeLineTool))
                    destination.ActiveLineTool = activeLineTool;

                if(ActiveBlurTool.TryGetValue(out var activeBlurTool))
                    destination.ActiveBlurTool = activeBlurTool;

                if(MostRecentDrawingTool.TryGetValue(out var mostRecentDrawingTool))
                    destination.MostRecentDrawingTool = mostRecentDrawingTool;
            }

            // The ?. skips any group that is null on the DTO and leaves the destination's group as
            // it was. Non-null groups are copied into the destination's existing object, and
            // deepCopy is not forwarded, so each of these calls uses its own default.
            CalloutSettings?         .CopyTo(destination.CalloutSettings);
            HighlightSettings?       .CopyTo(destination.HighlightSettings);
            RectangleSettings?       .CopyTo(destination.RectangleSettings);
            EllipseSettings?         .CopyTo(destination.EllipseSettings);
            PolygonSettings?         .CopyTo(destination.PolygonSettings);
            RedactSettings?          .CopyTo(destination.RedactSettings);
            FilledRectangleSettings? .CopyTo(destination.FilledRectangleSettings);
            FilledEllipseSettings?   .CopyTo(destination.FilledEllipseSettings);
            FilledPolygonSettings?   .CopyTo(destination.FilledPolygonSettings);
            ArrowSettings?           .CopyTo(destination.ArrowSettings);
            FreehandSettings?        .CopyTo(destination.FreehandSettings);
            LineSettings?            .CopyTo(destination.LineSettings);
            TextSettings?            .CopyTo(destination.TextSettings);
            BlurSettings?            .CopyTo(destination.BlurSettings);
        }
        finally { destination.CanChangeTool = true; }
    }

    #endregion

    public ValueDto<CanvasTool>  Tool                             { get; set; }
    public ValueDto<CanvasTool>  ActiveZoomTool                   { get; set; }
    public ValueDto<CanvasTool>  ActiveRectangleTool              { get; set; }
    public ValueDto<CanvasTool>  ActiveEllipseTool                { get; set; }
    public ValueDto<CanvasTool>  ActivePolygonTool                { get; set; }
    public ValueDto<CanvasTool>  ActiveLineTool                   { get; set; }
    public ValueDto<CanvasTool>  ActiveBlurTool                   { get; set; }
    public ValueDto<CanvasTool>  MostRecentDrawingTool            { get; set; }
    public ValueDto<Color>       RedactToolColor                  { get; set; }
    /// <summary>
    /// An AnnotationSettingsDto that is absent from the XML stays null after XmlSerializer reads
    /// it, and the ?. calls in CopyTo skip exactly that case.
    /// </summary>
    public AnnotationSettingsDto HighlightSettings                { get; set; }
    public AnnotationSettingsDto RectangleSettings                { get; set; }
    public AnnotationSettingsDto EllipseSettings                  { get; set; }
    public AnnotationSettingsDto PolygonSettings                  { get; set; }
    public AnnotationSettingsDto FilledRectangleSettings          { get; set; }
    public AnnotationSettingsDto FilledEllipseSettings            { get; set; }
    public AnnotationSettingsDto FilledPolygonSettings            { get; set; }
    public AnnotationSettingsDto RedactSettings                   { get; set; }
    public AnnotationSettingsDto ArrowSettings                    { get; set; }
    public AnnotationSettingsDto FreehandSettings                 { get; set; }
    public AnnotationSettingsDto LineSettings                     { get; set; }
    public AnnotationSettingsDto BlurSettings                     { get; set; }
    public AnnotationSettingsDto TextSettings                     { get; set; }
    public AnnotationSettingsDto CalloutSettings                  { get; set; }
}
