/*
 * Maps the message dialog button order onto a FlowDirection for the button panel. Explicit order
 * reverses the panel to RightToLeft. Any other value, including null, keeps it LeftToRight.
 */
namespace OblaRo.Windows.Converters
{
   using System;
   using System.Globalization;
   using System.Windows;
   using System.Windows.Data;

   using OblaRo.Services;

   public class MessageDialogButtonOrderConverter
      : DependencyObject, IValueConverter
   {
      #region Public Methods

      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         if (value is MessageDialogButtonOrder mdbo && mdbo == MessageDialogButtonOrder.Explicit)
         {
            return FlowDirection.RightToLeft;
         }
         else
         {
            return FlowDirection.LeftToRight;
         }
      }

      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         // Only RightToLeft maps back to Explicit. Every other value becomes Normal, so the round
         // trip is lossless only for these two orders.
         if (value is FlowDirection fd && fd == FlowDirection.RightToLeft)
         {
            return MessageDialogButtonOrder.Explicit;
         }
         else
         {
            return MessageDialogButtonOrder.Normal;
         }
      }

      #endregion Public Methods
   }
}
