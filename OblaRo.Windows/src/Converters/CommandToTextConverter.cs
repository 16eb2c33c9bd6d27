/*
 * Builds a command's label, optionally followed by its hotkey text in parentheses.
 */
namespace OblaRo.Windows.Converters
{
   using System;
   using System.Globalization;
   using System.Windows.Data;

   using OblaRo.Commands;

   [ValueConversion(typeof(ICommand), typeof(string))]
   public class CommandToTextConverter
      : IValueConverter
   {
      public bool IncludeCommandName { get; set; } = true;

      public bool IncludeGestureText { get; set; }

      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         var command = value as ICommand;
         if (command == null)
         {
            return null;
         }

         var name = string.Empty;

         if (IncludeCommandName)
         {
            // A string parameter overrides the command's own DisplayName.
            name = (parameter as string) ?? command.DisplayName;
         }

         if (IncludeGestureText == true)
         {
            // The hotkey is appended only when names are turned off or the name is non-blank. If
            // names are on but blank, the result stays empty.
            if (IncludeCommandName == false || string.IsNullOrWhiteSpace(name) == false)
            {
               if (string.IsNullOrWhiteSpace(command.Hotkey?.DisplayName) == false)
               {
                  // Adds a space only between a name and the gesture, so "Save" with "Ctrl+S"
                  // gives "Save (Ctrl+S)" and no name gives "(Ctrl+S)".
                  if (string.IsNullOrWhiteSpace(name) == false)
                  {
                     name += " ";
                  }

                  name += "(" + command.Hotkey.DisplayName + ")";
               }
            }
         }

         return name;
      }

      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         throw new NotImplementedException();
      }
   }
}
