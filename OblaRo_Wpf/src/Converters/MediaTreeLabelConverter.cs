/*
 * Binds a record to its text label by calling GetLabel with the bindable MediaLabelSettings;
 * non-records and null give an empty string, and a failure is logged and yields null.
 */
using System;
using System.Windows;
using System.Windows.Data;

using System.Globalization;
using OblaRo.Settings;
using OblaRo.Models;




namespace OblaRo.Converters
{
   /// <summary>
   /// Deriving from Freezable lets MediaLabelSettings be data-bound when the converter lives in
   /// XAML resources.
   /// </summary>
   public class MediaTreeLabelConverter : Freezable,
      IValueConverter
   {


      public static readonly DependencyProperty MediaLabelSettingsProperty = DependencyProperty.Register
      (
         nameof(MediaLabelSettings), typeof(IMediaLabelSettings),
         typeof(MediaTreeLabelConverter), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender)
      );




      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         try
         {

            var mediaSettings = this.MediaLabelSettings;

            // Any value that is not an IRecord, including null, becomes an empty string rather
            // than null.
            return
               (value as IRecord)?.GetLabel(mediaSettings) ?? string.Empty;

         }
         catch (Exception ex)
         {
            Log.Handle(ex);
         }//end try-catch

         return null;
      }



      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         throw new NotImplementedException("The method or operation is not implemented.");
      }



      /// <summary>
      /// Freezable requires this factory so that clones are new converters of this type.
      /// </summary>
      protected override Freezable CreateInstanceCore()
      {
         return new MediaTreeLabelConverter();
      }//end method



      public IMediaLabelSettings MediaLabelSettings
      {
         get { return (IMediaLabelSettings)GetValue(MediaLabelSettingsProperty); }
         set { SetValue(MediaLabelSettingsProperty, value); }
      }


   }//end class
}//end ns
