/*
 * Picks a Visibility from whether the bound value's runtime type matches a Type given as the
 * converter parameter.
 */
namespace OblaRo.Windows.Converters
{
   using System;
   using System.Globalization;
   using System.Windows;
   using System.Windows.Data;

   [ValueConversion(typeof(object), typeof(Visibility))]
   public sealed class TypeToVisibilityConverter
      : IValueConverter
   {
      public TypeToVisibilityConverter()
      {
         VisibilityIfType = Visibility.Visible;
         VisibilityIfNotType = Visibility.Collapsed;
      }

      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         var type = value?.GetType();
         var match = parameter as Type;
         if (match == null)
         {
            // Without a Type parameter the converter returns null rather than either configured
            // visibility.
            return null;
         }

         // Null values never match. IsAssignableFrom also accepts derived types and interface
         // implementations, so a Button matches typeof(Control).
         if (type == null || !match.IsAssignableFrom(type))
         {
            return VisibilityIfNotType;
         }

         return VisibilityIfType;
      }

      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         throw new System.NotImplementedException();
      }

      public Visibility VisibilityIfType { get; set; }

      public Visibility VisibilityIfNotType { get; set; }
   }
}
