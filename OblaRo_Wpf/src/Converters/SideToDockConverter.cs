/*
 * Maps a Side to the opposite Dock value and back, so an element placed on the left side docks to
 * the right.
 */
using System;
using System.Windows.Data;
using System.Windows.Controls;
using OblaRo.Spatial;

namespace OblaRo.Converters
{
   public class SideToDockConverter : IValueConverter
   {
      public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         // Anything that is not a boxed Side, including null, falls through to a null result, as
         // does any Side value outside the four handled cases.
         var side = value as OblaRo.Spatial.Side?;
         if (side.HasValue)
         {
            switch (side.Value)
            {
               case Side.Left:
                  return Dock.Right;

               case Side.Right:
                  return Dock.Left;

               case Side.Top:
                  return Dock.Bottom;

               case Side.Bottom:
                  return Dock.Top;
            }//end switch
         }//end if

         return null;
      }


      /// <summary>
      /// Exact inverse of Convert: Dock.Right returns Side.Left, and every other Dock value is
      /// swapped the same way.
      /// </summary>
      public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         var dock = value as Dock?;
         if (dock.HasValue)
         {
            switch (dock.Value)
            {
               case Dock.Right:
                  return Side.Left;

               case Dock.Left:
                  return Side.Right;

               case Dock.Bottom:
                  return Side.Top;

               case Dock.Top:
                  return Side.Bottom;
            }//end switch
         }//end if

         return null;
      }
   }//end class
}//end ns
