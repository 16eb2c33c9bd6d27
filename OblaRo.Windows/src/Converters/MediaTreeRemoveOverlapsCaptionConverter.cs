/*
 * Turns a media-tree item into a short caption that explains how an overlap-removal pass changed
 * its designation. Convert first unwraps a notebook to its attached record, then reads string
 * flags from the designation's metadata. The checks run in a fixed order: overlap, then split,
 * then both ends, then start, then end. Anything else yields null. Exceptions are logged and also
 * yield null, and CreateInstanceCore gives Freezable a fresh instance of this converter.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using OblaRo;
using OblaRo.Models;

namespace OblaRo.Windows.Converters
{
	public class MediaTreeRemoveOverlapsCaptionConverter : Freezable, IValueConverter
	{
		public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				var record = value as ICaseRecord;
				if (record == null)
				{
					return null;
				}

				// A notebook whose attachment is itself a case record is captioned by that inner
				// record; otherwise the notebook itself stays as the record to check.
				var notebook = record as Notebook;
				var child = notebook?.Attachment as ICaseRecord;
				if (child != null)
				{
					record = child;
				}

				if (record is IMediaRecord media)
				{
					var attachment = (media as IRecordWithAttachment)?.Attachment;
					if (attachment is Designation designation)
					{
						if (designation.HasMetadata)
						{
							// A flag counts only when its stored text equals true.ToString(),
							// which is "True"; a missing key, lower-case "true" or any other value
							// is false.
							var isOverlap = (designation.Metadata.TryGetValue(DesignationMetadata.RemoveOverlaps_IsOverlap, out var isOverlapValue) && isOverlapValue == true.ToString());
							if (isOverlap)
							{
								return new Inline[]
								{
									new Run("These overlapping lines were removed from other designations,"),
									new LineBreak(),
									new Run("and will be added as a new designation."),
								};
							}

							var isStartChanged = (designation.Metadata.TryGetValue(DesignationMetadata.RemoveOverlaps_IsStartChanged, out var isStartChangedValue) && isStartChangedValue == true.ToString());
							var isStopChanged = (designation.Metadata.TryGetValue(DesignationMetadata.RemoveOverlaps_IsStopChanged, out var isStopChangedValue) && isStopChangedValue == true.ToString());
							var isSplitByRemoval = (designation.Metadata.TryGetValue(DesignationMetadata.RemoveOverlaps_IsSplitByRemoval, out var isSplitByRemovalValue) && isSplitByRemovalValue == true.ToString());

							// A split designation gets the split caption even if its start or stop
							// flags are also set.
							if (isSplitByRemoval)
							{
								return new Inline[]
								{
									new Run("This designation was added because overlapping lines were removed from"),
									new LineBreak(),
									new Run("the middle of a prior designation, splitting it into two."),
								};
							}
							{
								// The both-ends case must come before the single-end checks,
								// because the start check would otherwise catch it first.
								if (isStartChanged && isStopChanged)
								{
									return new Inline[]
									{
										new Run("Overlapping lines were removed from both the beginning"),
										new LineBreak(),
										new Run("and the end of this designation."),
									};
								}
								if (isStartChanged)
								{
									return new Inline[]
									{
										new Run("Overlapping lines were removed from the beginning of this designation."),
									};
								}
								if (isStopChanged)
								{
									return new Inline[]
									{
										new Run("Overlapping lines were removed from the end of this designation."),
									};
								}
							}
						}
					}
				}

				return null;
			}
			catch (Exception ex)
			{
				// After logging, control falls through to return null, so a record that throws
				// simply gets no caption.
				Log.Handle(ex, LogAspect.Exception);
			}

			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		protected override Freezable CreateInstanceCore()
		{
			return new MediaTreeRemoveOverlapsCaptionConverter();
		}
	}
}
