/*
 * Picks the Width or Height of a bound Size, chosen by a SizeDimension converter parameter, and
 * returns the string "Auto" when the value or parameter is missing or the conversion fails.
 */
using System;
using System.Windows.Data;
using System.Windows;
using OblaRo.Windows.Converters;


namespace OblaRo.Converters
{
   public class SizeConverter : IValueConverter
   {
      public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         try
         {
            // The parameter must be a boxed SizeDimension; a string such as "Height" does not
            // match and yields "Auto".
            SizeDimension? dim = parameter as SizeDimension?;
            if (value == null ||
                !dim.HasValue)
               return "Auto";


            // A non-Size value throws here; the failure is logged below and the result is "Auto".
            Size size = (Size)value;
            // Any dimension other than Height returns the width.
            return (dim.Value == SizeDimension.Height ?
               size.Height :
               size.Width);

         }
         catch (Exception ex)
         {
            Log.Handle(ex);
         }//end try-catch

         return "Auto";
      }


      public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         throw new NotImplementedException("The method or operation is not implemented.");
      }


   }//end class
}//end ns
