/*
 * Applies the filled-annotation defaults first, then overrides them with zero stroke thickness, a
 * white fill, opacity 1 and normal blending.
 */
using OblaRo.Drawing;
using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.Settings
{
    public class RedactAnnotationSettings : FilledAnnotationSettings
    {
         public override void SetDefaults()
         {
             base.SetDefaults();

             StrokeThickness = 0;
             FillColor = Colors.White;
             Opacity = 1;
             BlendMode = BlendMode.Normal;
         }
    }
}
