/*
 * Shows a fraction as a whole percentage and reads one back. The parameter, when it is a string,
 * is a suffix appended on the way out and stripped on the way back, so 0.25 with "%" displays as
 * "25%" and "25%" converts back to 0.25.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using OblaRo;
using OblaRo.Extensions;




namespace OblaRo.Converters
{
   public class PercentConverter : IValueConverter
   {
      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         if (value == null) return null;

         double number;
         try
         {
            // Any IConvertible number works here; a value that cannot be converted gives null
            // instead of throwing.
            number = System.Convert.ToDouble(value);
         }
         catch (Exception)
         {
            return null;
         }//end try-catch

         // Math.Round rounds halves to even, so 0.125 becomes 12 and 0.135 becomes 14 (subject to
         // floating-point representation).
         int percent = (int)Math.Round(number * 100.0);

         string suffix = parameter as string;
         if (suffix != null)
            return percent.ToString() + suffix;

         // Without a string parameter the result is an int rather than a string.
         return percent;
      }//end method



      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         if (value == null) return null;

         float number;
         try
         {
            string stringValue = value as string;
            if (stringValue != null)
            {
               string suffix = parameter as string;

               if (suffix != null)
               {
                  // Text that does not end with the suffix is left as a string and parsed below by
                  // Convert.ToSingle.
                  if (stringValue.EndsWith(suffix))
                  {
                     stringValue = stringValue.Substring(0, stringValue.Length - suffix.Length);

                     // float.Parse and Convert.ToSingle use the current culture, unlike the
                     // invariant parsing in MultiplyConverter; a parse failure returns null.
                     value = float.Parse(stringValue);
                  }//end if
               }//end if
            }//end if

            number = System.Convert.ToSingle(value);
         }
         catch (Exception)
         {
            return null;
         }//end try-catch


         // The percentage is divided by 100 and passed through Constrain(0f, 1f), so "50%" gives
         // 0.5.
         return (number / 100f).Constrain(0f, 1f);
      }//end method


   }//end class
}//end ns
