/*
 * Builds a short explanatory caption, as WPF inlines, for a media record whose attached
 * Designation carries overlap-removal metadata. Like the inlines converter, it first swaps a
 * Notebook for its attached record, then reads the designation's metadata flags and returns one
 * fixed message. Records without such a designation, without metadata, or with no flag set to
 * "True" get null, so the caller can show nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using OblaRo.Models;
using OblaRo.Extensions;
using System.Windows.Documents;
using System.Globalization;
using System.Linq;


namespace OblaRo.Converters
{
   public class MediaTreeRemoveOverlapsCaptionConverter : Freezable,
      IValueConverter
   {

      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         try
         {
            var record = value as ICaseRecord;
            if (record == null)
               return null;


            // A Notebook with an attachment is described through that attached record.
            var notebook = record as Notebook;
            var attachedMediaRecord = notebook?.Attachment;
            if (attachedMediaRecord != null)
               record = attachedMediaRecord;


            var mediaRecord = record as IMediaRecord;
            if (mediaRecord != null)
            {

               var designation = (mediaRecord as IRecordWithAttachment)?.Attachment as Designation;
               // Checking for true also covers a null designation, so non-designation attachments
               // skip straight to the null result.
               if (designation?.HasMetadata == true)
               {
                  // Checked first: an overlap-marked designation always gets this message,
                  // whatever the other flags say.
                  if (designation.Metadata.TryGetValue(DesignationMetadata.RemoveOverlaps_IsOverlap, out string metadata) &&
                     metadata == true.ToString())
                  {
                     return new Inline[]
                     {
                        new Run("These overlapping lines were removed from other designations,"),
                        new LineBreak(),
                        new Run("and will be added as a new designation.")
                     };
                  }//end if

                  // Each flag counts only when its key exists and its value is exactly "True".
                  bool isStartChanged = designation.Metadata.TryGetValue(DesignationMetadata.RemoveOverlaps_IsStartChanged, out string isStartChangedMetadata) && isStartChangedMetadata == true.ToString();
                  bool isStopChanged = designation.Metadata.TryGetValue(DesignationMetadata.RemoveOverlaps_IsStopChanged, out string isStopChangedMetadata) && isStopChangedMetadata == true.ToString();
                  // Takes precedence over the start and end flags: a designation with all three
                  // set to "True" gets the split message.
                  if (designation.Metadata.TryGetValue(DesignationMetadata.RemoveOverlaps_IsSplitByRemoval, out string isSplitByRemovalMetadata) &&
                     isSplitByRemovalMetadata == true.ToString())
                  {
                     return new Inline[]
                     {
                        new Run("This designation was added because overlapping lines were removed from"),
                        new LineBreak(),
                        new Run("the middle of a prior designation, splitting it into two.")
                     };
                  }

                  // Both ends changed gets a combined message, ahead of the single-end messages
                  // below.
                  if (isStartChanged && isStopChanged)
                  {
                     return new Inline[]
                     {
                        new Run("Overlapping lines were removed from both the beginning"),
                        new LineBreak(),
                        new Run("and the end of this designation.")
                     };
                  }

                  if (isStartChanged)
                  {
                     return new Inline[]
                     {
                        new Run("Overlapping lines were removed from the beginning of this designation.")
                     };
                  }

                  if (isStopChanged)
                  {
                     return new Inline[]
                     {
                        new Run("Overlapping lines were removed from the end of this designation.")
                     };
                  }
               }//end if
            }//end if

            // Reached when no flag holds "True"; null means no caption.
            return null;
         }//end try
         catch (Exception ex)
         {
            Log.Handle(ex);
         }//end try-catch

         return null;
      }//end mtehod



      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         // UnsetValue tells the binding engine that no value is produced, so the source is left
         // unchanged.
         return DependencyProperty.UnsetValue;
      }



      protected override Freezable CreateInstanceCore()
      {
         return new MediaTreeRemoveOverlapsCaptionConverter();
      }

   }//end class
}//end ns
