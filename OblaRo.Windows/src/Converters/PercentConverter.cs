/*
 * Shows a 0–1 fraction as a whole percentage, with an optional text suffix given as the parameter.
 * It converts edited text back into a fraction. Values that cannot be converted yield null in both
 * directions.
 */
namespace OblaRo.Windows.Converters
{
   using System;
   using System.Globalization;
   using System.Windows.Data;

   using OblaRo.Extensions;

   public class PercentConverter
       : IValueConverter
   {
      #region Public Methods

      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         if (value == null)
         {
            return null;
         }

         double percent;
         try
         {
            percent = System.Convert.ToDouble(value);
         }
         catch (Exception)
         {
            return null;
         }

         // Math.Round defaults to banker's rounding, so 0.256 gives 26 but 0.125 gives 12.
         var result = (int)Math.Round(percent * 100.0);

         var suffix = parameter as string;

         if (suffix != null)
         {
            // With parameter "%", 0.256 becomes the string "26%". Without a parameter an int is
            // returned.
            return result.ToString() + suffix;
         }

         return result;
      }

      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         if (value == null)
         {
            return null;
         }

         float percent;
         try
         {
            var s = value as string;
            if (s != null)
            {
               var suffix = parameter as string;
               if (suffix != null)
               {
                  // The suffix is stripped only when present. Text without it is handed straight
                  // to Convert.ToSingle.
                  if (s.EndsWith(suffix))
                  {
                     s = s.Substring(0, s.Length - suffix.Length);
                     value = float.Parse(s);
                  }
               }
            }

            percent = System.Convert.ToSingle(value);
         }
         catch (Exception)
         {
            return null;
         }

         // "45%" becomes 45, then 0.45, and the result is passed to Constrain with bounds 0 and 1.
         return (percent / 100.0f).Constrain(0f, 1f);
      }

      #endregion Public Methods
   }
}
