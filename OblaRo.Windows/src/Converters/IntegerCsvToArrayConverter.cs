/*
 * Converts between a comma-separated string and an int array. Entries that do not parse are
 * dropped.
 */
namespace OblaRo.Windows.Converters
{
   using System;
   using System.Collections.Generic;
   using System.Globalization;
   using System.Windows.Data;

   public class IntegerCsvToArrayConverter
      : IValueConverter
   {
      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         if (!(value is string csv))
         {
            return null;
         }

         var items = csv.Split(',');

         var list = new List<int>();
         foreach (var item in items)
         {
            // Unparseable entries are skipped without error, so "1, 2,x" gives [1, 2]. An empty
            // string gives an empty array.
            if (int.TryParse(item, out var intValue))
            {
               list.Add(intValue);
            }
         }

         return list.ToArray();
      }

      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         if (!(value is int[] intValue))
         {
            return null;
         }

         // Joins with bare commas, so [1, 2] becomes "1,2" and spacing from the original text is
         // lost.
         return string.Join(",", intValue);
      }
   }
}
