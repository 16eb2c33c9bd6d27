/*
 * Builds a frozen rounded-rectangle clip geometry from bound width, height, corner radius and an
 * optional frame thickness. Wrong or missing inputs give UnsetValue, so the binding falls back to
 * its default.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows.Media;
using System.Windows;




namespace OblaRo.Converters
{
   public class RoundedRectClipConverter : IMultiValueConverter
   {
      public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
      {
         // Expects values in the order width, height, CornerRadius, and optionally a Thickness as
         // the fourth value.
         if (values.Length >= 3 && values[0] is double && values[1] is double && values[2] is CornerRadius)
         {
            Thickness frameThickness;

            if (values.Length == 4 && values[3] is Thickness)
               frameThickness = (Thickness)values[3];
            else
               frameThickness = new Thickness();


            double width = (double)values[0];
            double height = (double)values[1];

            // Zero or negative sizes give Geometry.Empty rather than a degenerate rectangle.
            if (width < double.Epsilon || height < double.Epsilon)
               return Geometry.Empty;

            var cornerRadius = (CornerRadius)values[2];

            // The rectangle is offset by the frame's left and top thickness but keeps the full
            // width and height; the top-left radius is used for both the X and Y radius, so all
            // four corners share it. Example: 100 by 50 with CornerRadius 8 and Thickness 2 gives
            // rect (2, 2, 100, 50) with radius 8.
            var rect = new RectangleGeometry(new Rect(frameThickness.Left, frameThickness.Top, width, height),
               cornerRadius.TopLeft, cornerRadius.TopLeft);
            // Freezing makes the geometry immutable and usable from other threads.
            rect.Freeze();
            return rect;
         }//end if

         return DependencyProperty.UnsetValue;
      }//end method



      public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
      {
         throw new NotSupportedException();
      }

   }//end class
}//end ns
