/*
 * Chooses a brush for a media registration's status, accepting either a MediaRegistrationStatus or
 * a MediaRegistration, whose DisplayStatus is then used. Checks run in priority order: fatal
 * errors first, then a caller-supplied brush, then warnings, then Ok. Anything else, including
 * null or unrelated values, gets BlankBrush.
 */
using OblaRo.Models;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace OblaRo.Converters;

[ValueConversion(typeof(MediaRegistrationStatus), typeof(Brush))]
public sealed class MediaRegistrationStatusToBrushConverter : IValueConverter
{
    private static readonly Brush ErrorBrush = new SolidColorBrush(
        Color.FromArgb(0xFF, 0xFF, 0x66, 0x66));
    private static readonly Brush WarningBrush = new SolidColorBrush(
        Color.FromArgb(0xFF, 0xFF, 0xAA, 0x44));
    private static readonly Brush OkBrush = new SolidColorBrush(
        Color.FromArgb(0xFF, 0x44, 0xAA, 0x44));
    private static readonly Brush BlankBrush = new SolidColorBrush(
        Color.FromArgb(0x33, 0x00, 0x00, 0x00));

    public object Convert(object value, Type targetType, object parameter,
        CultureInfo culture)
    {
        MediaRegistrationStatus? status = value as MediaRegistrationStatus?;
        MediaRegistration registration = value as MediaRegistration;

        // A boxed status takes precedence; DisplayStatus is read only when the value is not a
        // status.
        if (status == null && registration != null)
        {
            status = registration.DisplayStatus;
        }

        if (status != null)
        {
            if ((status & MediaRegistrationStatus.FatalErrorMask) != 0)
            {
                return ErrorBrush;
            }
            else if (parameter is Brush)
            {
                // A Brush passed as the converter parameter replaces the warning and Ok brushes,
                // but a fatal error still shows ErrorBrush.
                return (Brush)parameter;
            }
            else if ((status & MediaRegistrationStatus.WarningMask) != 0)
            {
                return WarningBrush;
            }
            else if ((status & MediaRegistrationStatus.Ok) != 0)
            {
                return OkBrush;
            }
        }

        // Also returned for a status that has none of the tested bits set.
        return BlankBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter,
        CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
