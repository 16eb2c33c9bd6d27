/*
 * Maps a media tree record to the resource key of its icon. A scene record gets one of two video
 * icons, depending on whether its attributes mark it as auto-advance. Any other record, or an
 * exception thrown during the lookup, gives null.
 */
using OblaRo.Models;
using OblaRo.Windows.Converters;
using System;
using System.Globalization;
using System.Windows.Data;

namespace OblaRo.Converters;

public class MediaTreeAutoAdvanceIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter,
        CultureInfo culture)
    {
        try
        {
            if (value is IRecord record)
            {
                TreeIcon? icon = GetIcon(record);

                if (icon != null)
                {
                    // Produces a resource key such as "OblaRo.Template.Icon.Media.VideoFile";
                    // the enum name must match a resource defined under that prefix.
                    return "OblaRo.Template.Icon.Media." + icon;
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is logged under the Xaml aspect and not rethrown, so the converter
            // returns null instead of throwing.
            Log.Handle(ex, LogAspect.Xaml);
        }

        return null;
    }

    private TreeIcon? GetIcon(IRecord record)
    {
        if (record is ISceneRecord sceneRecord)
        {
            // Missing attributes count as not auto-advance, giving the plain video icon.
            return sceneRecord.Attributes?.IsAutoAdvance == true
                ? TreeIcon.SuperscriptVideoFile : TreeIcon.VideoFile;
        }

        // Ignore all other record types.
        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter,
        CultureInfo culture)
    {
        throw new NotImplementedException("The method or operation is not implemented.");
    }
}
