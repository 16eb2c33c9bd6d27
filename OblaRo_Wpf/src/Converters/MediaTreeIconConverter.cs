/*
 * Maps tree-node values to icon resource key strings for a WPF binding. Convert accepts either a
 * MediaType or an IRecord, picks a TreeIcon through the matching GetIcon overload, and turns any
 * icon other than None into a key by prefixing its enum name. The record overload can recurse into
 * a record's attachment. For designations it reads the PauseIndicatorThreshold dependency
 * property, which can be set or bound in XAML because the class is a Freezable.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using OblaRo.Models;
using OblaRo.Windows.Converters;
using OblaRo.ViewModels;

namespace OblaRo.Converters
{
    public class MediaTreeIconConverter : Freezable, IValueConverter
    {
        /// <summary>
        /// The default of TimeSpan.Zero turns pause icons off, because the designation check
        /// requires a threshold above zero.
        /// </summary>
        public static readonly DependencyProperty PauseIndicatorThresholdProperty =
            DependencyProperty.Register(nameof(PauseIndicatorThreshold),
                typeof(TimeSpan),
                typeof(MediaTreeIconConverter),
                new FrameworkPropertyMetadata(TimeSpan.Zero,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public TimeSpan PauseIndicatorThreshold
        {
            get { return (TimeSpan)GetValue(PauseIndicatorThresholdProperty); }
            set { SetValue(PauseIndicatorThresholdProperty, value); }
        }

        public object Convert(object value,
                              Type targetType,
                              object parameter,
                              CultureInfo culture)
        {
            try
            {
                var icon = TreeIcon.None;

                // Any other value, including null, leaves the icon at None, so the converter
                // returns null.
                if (value is MediaType type)
                    icon = GetIcon(type);
                else if (value is IRecord record)
                    icon = GetIcon(record);

                // The key is the prefix plus the enum name, e.g.
                // "OblaRo.Template.Icon.Media.LinkTuned". None returns null, so no icon is
                // shown.
                return icon == TreeIcon.None
                    ? null
                    : "OblaRo.Template.Icon.Media." + icon;
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the binding gets null (no icon) instead of
                // an exception.
                Log.Handle(ex);
            }

            return null;
        }

        public object ConvertBack(object value,
                                  Type targetType,
                                  object parameter,
                                  CultureInfo culture)
        {
            return new NotImplementedException();
        }

        TreeIcon GetIcon(IRecord record)
        {
            // Cases are tested in order, so their order sets precedence: a Link always gets a link
            // icon, and any record with a distinct attachment takes the attachment's icon before
            // its own type is looked at.
            switch (record)
            {
                case Link link:
                    return link.Attributes?.IsTuned == true
                        ? TreeIcon.LinkTuned
                        : TreeIcon.Link;

                // Recurses on the attachment unless the record reports it as equivalent to itself;
                // a null attachment skips this case.
                case IRecordWithAttachment hasAttachment
                    when hasAttachment.Attachment
                     is var attachment
                    and not null
                    && !hasAttachment.IsEquivalent(attachment):
                    return GetIcon(attachment);

                // A missing attachment that is required shows the page icon; a missing optional
                // attachment falls through to the type-based cases below.
                case IRecordWithAttachment hasAttachment
                    when hasAttachment is { Attachment: null, IsAttachmentRequired: true }:
                    return TreeIcon.Page;

                case Audiovisual or AudiovisualSegment:
                    return TreeIcon.Audiovisual;

                case Clip clip:
                    // The combined condition must come first; otherwise the shared-treatment check
                    // alone would return the unlocked variant for a locked clip.
                    if (clip.HasSharedTreatments() &&
                        clip.Attributes?.IsPaneContentLocked == true)
                        return TreeIcon.TreatmentSplitClipLayoutLocked;
                    
                    if (clip.HasSharedTreatments())
                        return TreeIcon.TreatmentSplitClip;
                    
                    if (clip.Attributes?.IsPaneContentLocked == true)
                        return TreeIcon.DepositionSegmentLayoutLocked;
                    
                    return TreeIcon.DepositionSegment;

                case Treatment treatment:
                    // Shared clips outrank shared treatments, and each group checks its locked
                    // variant before its plain one.
                    if (treatment.HasSharedClips() &&
                        treatment.Attributes?.IsPaneContentLocked == true)
                        return TreeIcon.TreatmentSplitClipLayoutLocked;
                    
                    if (treatment.HasSharedClips())
                        return TreeIcon.TreatmentSplitClip;

                    if (treatment.HasSharedTreatments() &&
                        treatment.Attributes?.IsPaneContentLocked == true)
                        return TreeIcon.TreatmentSplitLayoutLocked;
                    
                    if (treatment.HasSharedTreatments())
                        return TreeIcon.TreatmentSplit;
                    
                    if (treatment.Attributes?.IsPaneContentLocked == true)
                        return TreeIcon.TreatmentLayoutLocked;
                    
                    return TreeIcon.Treatment;

                case DesignationScript:
                    return TreeIcon.DesignationScript;

                case Deposition:
                    return TreeIcon.Deposition;

                case DepositionSegment:
                    return TreeIcon.DepositionSegment;

                case Designation designation:
                    var limit = designation.Limit;

                    if (limit != null)
                    {
                        // MaxLineTime is compared with the threshold in seconds. With a 5 s
                        // threshold, MaxLineTime 7 picks a pause icon, while MaxLineTime 4 falls
                        // through to the tuned checks below.
                        if (PauseIndicatorThreshold.TotalSeconds > 0 &&
                            limit.MaxLineTime >= PauseIndicatorThreshold.TotalSeconds)
                        {
                            if (limit.IsStartTuned && limit.IsStopTuned)
                                return TreeIcon.ClipPauseBeginEndTuned;

                            if (limit.IsStartTuned)
                                return TreeIcon.ClipPauseBeginTuned;

                            if (limit.IsStopTuned)
                                return TreeIcon.ClipPauseEndTuned;

                            return TreeIcon.ClipPause;
                        }

                        if (limit.IsStartTuned && limit.IsStopTuned)
                            return TreeIcon.ClipBeginEndTuned;

                        if (limit.IsStartTuned)
                            return TreeIcon.ClipBeginTuned;

                        if (limit.IsStopTuned)
                            return TreeIcon.ClipEndTuned;
                    }

                    // Reached when there is no limit, or when the limit has neither end tuned and
                    // shows no pause.
                    return TreeIcon.Clip;

                case Document:
                    return TreeIcon.Document;

                case Page page:
                    // PDF is checked before TIFF; a page that is neither gets the JPG icon.
                    return page.IsPdf
                        ? TreeIcon.PagePdf
                        : page.IsTiff
                        ? TreeIcon.Page
                        : TreeIcon.PageJpg;

                case MediaScript:
                    return TreeIcon.MediaScript;

                case TimelineScript:
                    return TreeIcon.TimelineScript;

                case Notebook notebook:
                    // Native notebooks get no icon unless they are the target notebook, which is
                    // checked first.
                    return notebook.IsTargetNotebook
                        ? TreeIcon.TargetNotebook
                        : notebook.IsNative
                        ? TreeIcon.None
                        : TreeIcon.Notebook;

                case PlaceholderRecord:
                default:
                    return TreeIcon.None;
            }
        }

        TreeIcon GetIcon(MediaType type)
        {
            switch (type)
            {
                case MediaType.Deposition:
                    return TreeIcon.Document;

                case MediaType.Clip:
                    return TreeIcon.Page;

                // The core's media types have no Note or Media; their icons go to the types that
                // show them as records (treatments and deposition segments).
                case MediaType.Treatment:
                    return TreeIcon.Treatment;

                case MediaType.DepositionSegment:
                    return TreeIcon.DepositionSegment;

                default:
                    return TreeIcon.None;
            }
        }

        /// <summary>
        /// Freezable needs this factory to create new instances when the converter is cloned or
        /// frozen.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new MediaTreeIconConverter();
        }
    }
}
