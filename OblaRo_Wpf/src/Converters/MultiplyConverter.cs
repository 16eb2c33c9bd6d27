/*
 * Multiplies a bound float by a number given as the converter parameter and raises the product to
 * at least MinValue, returning a double.
 */
using System;
using System.Globalization;
using System.Windows.Data;



namespace OblaRo.Converters
{
   public class MultiplyConverter : IValueConverter
   {
      /// <summary>
      /// Lower bound for the result; it defaults to 0, so negative products come back as 0.
      /// </summary>
      public double MinValue { get; set; }

      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         try
         {
            // Only a boxed float matches; a double, int or null value gives null.
            float? valueFloat = value as float?;
            if (!valueFloat.HasValue)
               return null;

            float parameterFloat;
            // The parameter is parsed with invariant culture, so "1.5" works in every locale; an
            // unparsable or missing parameter gives null.
            if (!float.TryParse(parameter?.ToString(), NumberStyles.Any, NumberFormatInfo.InvariantInfo, out parameterFloat))
               return null;


            // Example: value 0.5, parameter "40" and MinValue 25 give max(25, 20) = 25.
            return Math.Max(this.MinValue, valueFloat.Value * parameterFloat);
         }
         catch (Exception ex)
         {
            Log.Handle(ex);
         }//end try-catch

         // After a logged failure the original value is passed through unchanged.
         return value;
      }//end method


      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         throw new NotImplementedException("The method or operation is not implemented.");
      }
   }//end class
}//end ns
