/*
 * Invert defaults: no stroke, opaque white fill with exclusion blending, which inverts underlying
 * colours.
 */
namespace OblaRo.Settings;

public class InvertAnnotationSettings : FilledAnnotationSettings
{
    public override void SetDefaults()
    {
        base.SetDefaults();

        StrokeThickness = 0;
        FillColor = Graphics.Colors.White;
        Opacity = 1f;
        BlendMode = Drawing.BlendMode.Exclusion;
    }
}
