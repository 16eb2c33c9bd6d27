/*
 * Turns a case record into a list of WPF inlines for a media tree item, so that barcodes, dates
 * and page-line numbers can each carry their own weight, style or color. Convert screens out null
 * and non-record values, swaps a Notebook for its attached record, and hands the rest to
 * GetInlines. GetInlines picks a layout by record type and falls back to a single truncated label
 * Run. A media record whose attachment is a Designation calls GetInlines again for that
 * designation and wraps the result in parentheses. MediaLabelSettings supplies the emphasis font
 * weight and the settings passed to Record.GetLabel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using OblaRo.Models;
using OblaRo.Extensions;
using OblaRo.Settings;




namespace OblaRo.Converters
{

   /// <summary>
   /// Deriving from Freezable makes MediaLabelSettings a dependency property that can be data-bound
   /// on an instance declared in XAML resources.
   /// </summary>
   [ValueConversion(typeof(ICaseRecord), typeof(IEnumerable<Inline>))]
   public class MediaTreeInlinesConverter : Freezable,
      IValueConverter
   {

      public static readonly DependencyProperty MediaLabelSettingsProperty = DependencyProperty.Register
      (
         nameof(MediaLabelSettings), typeof(IMediaLabelSettings),
         typeof(MediaTreeInlinesConverter), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender)
      );



      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         try
         {
            {
               // Reads the settings property once and discards the value; GetInlines reads it
               // again.
               var _ = this.MediaLabelSettings;
            }//end Touch

            // A null value gives null rather than an empty list.
            if (value == null)
               return null;
            ICaseRecord record = value as ICaseRecord;

            if (record == null)
            {
               // Any non-record value shows its ToString text, cut to 200 characters: a
               // 250-character string keeps its first 197 characters plus "...".
               string label = value.ToString();
               if (label.Length > 200)
                  label = label.Substring(0, 197) + "...";

               return new Run(label).Yield();
            }//end if

            // A Notebook with an attachment is shown as that attached record; without one it is
            // shown itself.
            var notebook = record as Notebook;
            var attachedMediaRecord = notebook?.Attachment;
            if (attachedMediaRecord != null)
               record = attachedMediaRecord;

            return GetInlines(record);
         }
         catch (Exception ex)
         {
            // Any failure, including one inside GetInlines, is logged and the binding receives
            // null.
            Log.Handle(ex);
         }//end try-catch

         return null;
      }


      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         throw new NotImplementedException("The method or operation is not implemented.");
      }



      /// <summary>
      /// Returns runs for TimelineScene, media-with-Designation and Designation records; when a
      /// case's conditions fail it breaks out to the plain truncated label at the end.
      /// </summary>
      private IEnumerable<Inline> GetInlines(ICaseRecord record)
      {
         var mediaLabelSettings = this.MediaLabelSettings;
         // Without settings the emphasized runs use the bold weight; FromOpenTypeWeight accepts
         // only 1 to 999 and throws otherwise, which Convert's catch logs.
         int fontWeight = mediaLabelSettings?.PageLineFontWeight ?? Constants.FontWeightBold;

         switch (record)
         {

            case TimelineScene timelineScene:
            {
               var media = timelineScene.Attachment;
               var timelineInfo = timelineScene.GetTimelineInfo();

               // A scene with no attachment or an invalid date range falls back to the plain
               // label.
               if (media != null &&
                  timelineInfo.DateRange.IsValid)
               {
                  // Produces, for example, "AB12 (" + bold begin date + " - Title)".
                  return new List<Run>()
                  {
                     new Run(timelineScene.Barcode),
                     new Run(" ("),
                     new Run(timelineInfo.DateRange.Begin.ToTranscriptDateTimeString()) { FontWeight = FontWeight.FromOpenTypeWeight(fontWeight) },
                     new Run(" - " + timelineInfo.Title + ")"),
                  };
               }//end if-null
            }
            break;



            // Matches only media records whose attachment is a Designation; the designation's own
            // inlines come from the recursive call, so they get the line-range layout or the plain
            // label.
            case IMediaRecord mediaRecord when (mediaRecord as IRecordWithAttachment)?.Attachment is Designation designation:
            {
               var inlines = new Inline[] { new Run(mediaRecord.Barcode), new Run(" (") }
                  .Concat(GetInlines(designation))
                  .Concat(new Run(")").Yield());


               // Only the metadata value "True" (true.ToString()) marks an overlap; any other
               // value or a missing key leaves the runs upright.
               if (designation.HasMetadata &&
               designation.Metadata.TryGetValue(DesignationMetadata.RemoveOverlaps_IsOverlap, out string metadata))
               {
                  if (metadata == true.ToString())
                  {
                     // Italics is applied to every run, including the barcode, the parentheses and
                     // the designation's nested runs.
                     foreach (var inline in inlines)
                        inline.FontStyle = FontStyles.Italic;
                  }//end if
               }//end if

               return inlines;
            }



            // Needs both a Limit and a grandparent record; otherwise the designation falls back to
            // the plain label.
            case Designation designation:
            {
               var limit = designation.Limit as Limit;
               if (limit != null)
               {
                  var parent = designation.Parent?.Parent;
                  if (parent != null)
                  {
                     // NOTE: This implementation is purposeful even though it looks convoluted.
                     // The way it works is to ensure any styling of half-width lines does not affect
                     // the styling of the 'name' run.  This is required because this selects continguous
                     // inlines in the UI, and the styling operations actually are always styling
                     // the last selected Inline in the UI.  For example, changing the font weight of the
                     // last line number causes the 'name' to change font weight.  So by keeping this
                     // code contained, the styling is not transferred into the 'name' run
                     var fontWeightDescription = FontWeight.FromOpenTypeWeight(fontWeight);
                     var firstLineNumberInline = new Run(limit.FirstPageLine.ToString()) { FontWeight = fontWeightDescription };
                     var lastLineNumberInline = new Run(limit.LastPageLine.ToString()) { FontWeight = fontWeightDescription };


                     var inlines = new Run[] {
                        firstLineNumberInline,
                        new Run(" - "),
                        lastLineNumberInline,
                        new Run(" "),
                        new Run(parent.Name)
                     };


                     // TryGetValue only reports whether a key exists; the value must also equal
                     // "True" before a number is recolored.
                     if (designation.HasMetadata)
                     {
                        bool isStartChanged = designation.Metadata.TryGetValue(DesignationMetadata.RemoveOverlaps_IsStartChanged, out string isStartChangedMetadata);
                        bool isStopChanged = designation.Metadata.TryGetValue(DesignationMetadata.RemoveOverlaps_IsStopChanged, out string isStopChangedMetadata);
                        if (isStartChanged || isStopChanged)
                        {
                           // Created only when at least one key exists, and frozen so it can be
                           // shared by both runs and cannot change afterwards.
                           var brush = new SolidColorBrush(Color.FromRgb(255, 119, 136));
                           brush.Freeze();

                           if (isStartChanged &&
                              isStartChangedMetadata == true.ToString())
                           {
                              firstLineNumberInline.Foreground = brush;
                              firstLineNumberInline.FontStyle = FontStyles.Italic;
                           }//end if

                           if (isStopChanged &&
                              isStopChangedMetadata == true.ToString())
                           {
                              lastLineNumberInline.Foreground = brush;
                              lastLineNumberInline.FontStyle = FontStyles.Italic;
                           }//end if
                        }//end if
                     }//end if

                     return inlines;
                  }//end if-null
               }//end if-null
            }
            break;

         }//end switch


         // Fallback for every unmatched record type and every case that broke out, truncated with
         // the same 200-character rule as Convert.
         string label = Record.GetLabel(record, mediaLabelSettings);
         if (label.Length > 200)
            label = label.Substring(0, 197) + "...";



         return new Run[]
         {
            new Run(label)
         };
      }//end method



      /// <summary>
      /// Freezable requires this so that copies and clones create a new converter of this type.
      /// </summary>
      protected override Freezable CreateInstanceCore()
      {
         return new MediaTreeInlinesConverter();
      }



      public IMediaLabelSettings MediaLabelSettings
      {
         get { return (IMediaLabelSettings)GetValue(MediaLabelSettingsProperty); }
         set { SetValue(MediaLabelSettingsProperty, value); }
      }

   }//end class
}//end ns
