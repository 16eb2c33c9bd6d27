/*
 * Applies a configurable find-and-replace to bound strings, with optional underscore escaping.
 */
namespace OblaRo.Windows.Converters
{
   using System;
   using System.Globalization;
   using System.Windows.Data;

   [ValueConversion(typeof(string), typeof(string))]
   public class StringReplacingConverter
      : IValueConverter
   {
      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         if (!(value is string source))
         {
            return null;
         }

         if (EscapeUnderscores == true)
         {
            // Doubled underscores show as literal underscores instead of access-key markers in
            // WPF. Escaping runs first, so Find is matched against the escaped text.
            source = source.Replace("_", "__");
         }

         var find = Find;
         // A null ReplaceWith removes every match.
         var replaceWith = ReplaceWith ?? string.Empty;
         var replaceAll = ReplaceAllIfNotFound;

         // With no Find text, the source is returned after escaping only.
         if (string.IsNullOrEmpty(find))
         {
            return source;
         }

         var searchIndex = source.IndexOf(find);
         if (searchIndex >= 0)
         {
            return source.Replace(find, replaceWith);
         }

         // If Find is absent, ReplaceAllIfNotFound replaces the whole string when set. For example
         // Find "x", source "abc" and ReplaceAllIfNotFound "-" give "-".
         return replaceAll ?? source;
      }

      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         throw new NotImplementedException();
      }

      public string Find { get; set; }

      public string ReplaceWith { get; set; }

      public string ReplaceAllIfNotFound { get; set; }

      public bool EscapeUnderscores { get; set; }
   }
}
