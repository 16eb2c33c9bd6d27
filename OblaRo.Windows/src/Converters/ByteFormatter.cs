/*
 * Turns a byte count into a readable size string for WPF bindings. It accepts float, double, int,
 * long, ByteSize or a non-folder IFilesystemItem, and returns null for anything else, folders
 * included. When Units is Kilobytes it always shows whole KB. Otherwise it steps through B, KB, MB
 * and GB, using one decimal for small values in each unit.
 */
namespace OblaRo.Windows.Converters
{
   using System;
   using System.Globalization;
   using System.Linq;
   using System.Windows.Data;

   using Humanizer;
   using Humanizer.Bytes;

   using OblaRo.IO;

   public class ByteFormatter
      : IValueConverter
   {
      #region Public Methods

      public ByteUnits Units { get; set; }

      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         long length = 0;

         if (value is float f)
         {
            // Casting truncates any fractional bytes, so 1023.9f becomes 1023.
            length = (long)f;
         }
         else if (value is double d)
         {
            length = (long)d;
         }
         else if (value is int i)
         {
            length = i;
         }
         else if (value is long lng)
         {
            length = lng;
         }
         else if (value is ByteSize byteSize)
         {
            length = (long)byteSize.Bytes;
         }
         else if (value is IFilesystemItem vfp && !vfp.IsFolder)
         {
            length = vfp.ByteLength;
         }
         else
         {
            return null;
         }

         if (Units == ByteUnits.Kilobytes)
         {
            // Integer division floors the count and Max keeps it at least 1, so 500 bytes shows "1
            // KB" and 3000 bytes shows "2 KB".
            var kb = Math.Max(length / 1024, 1);
            return string.Format("{0:n0} KB", kb);
         }

         // The count becomes a double so the divisions below keep their fractions.
         var s = (double)length;
         if (s < 1024)
         {
            return string.Format("{0:n0} B", s);
         }

         else
         {
            s /= 1024;
            // Below 20 KB one decimal is shown, so 15360 bytes gives "15.0 KB" and 30720 bytes
            // gives "30 KB".
            if (s < 20)
            {
               return string.Format("{0:n1} KB", s);
            }
            else if (s < 1024)
            {
               return string.Format("{0:n0} KB", s);
            }
            else
            {
               s /= 1024;
               if (s < 20)
               {
                  return string.Format("{0:n1} MB", s);
               }
               else if (s < 1024)
               {
                  return string.Format("{0:n0} MB", s);
               }
               else
               {
                  s /= 1024;
                  // For GB the one-decimal cutoff is 10 rather than 20, so 5.5 GB keeps its
                  // decimal and 12.4 GB shows as "12 GB".
                  if (s < 10)
                  {
                     return string.Format("{0:n1} GB", s);
                  }
                  else
                  {
                     return string.Format("{0:n0} GB", s);
                  }
               }
            }
         }
      }

      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         throw new NotImplementedException();
      }

      #endregion Public Methods
   }
}
