using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using OblaRo.Models;

namespace OblaRo.Windows.Converters
{
    /// <summary>
    /// Converts a media registration status value to a brush matching the overall level of
    /// trouble to indicate to the user; from error (red) through warning (orange) to success
    /// (green), and finally no status at all (transparent) if just <see cref="MediaRegistrationStatus.Queued" />.
    /// </summary>
    [ValueConversion(typeof(MediaRegistrationStatus), typeof(Brush))]
    public sealed class MediaRegistrationStatusToBrushConverter : IValueConverter
    {
        private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromArgb(0xff, 0xff, 0x66, 0x66));

        private static readonly Brush WarningBrush = new SolidColorBrush(Color.FromArgb(0xff, 0xff, 0xaa, 0x44));

        private static readonly Brush OkBrush = new SolidColorBrush(Color.FromArgb(0xff, 0x44, 0xaa, 0x44));

        private static readonly Brush BlankBrush = new SolidColorBrush(Color.FromArgb(0x33, 0x00, 0x00, 0x00));

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Accepts either a bare status or a whole registration; for a registration its
            // DisplayStatus is used, and any other value falls through to the blank brush.
            var status = value as MediaRegistrationStatus?;
            var registration = value as MediaRegistration;
            if (status == null && registration != null)
                status = registration.DisplayStatus;

            if (status != null)
            {
                var mediaStatus = status.Value;
                // Errors are checked first, so a status that carries error and warning flags
                // together is always shown red.
                if ((mediaStatus & MediaRegistrationStatus.ErrorFlags) != 0)
                    return ErrorBrush;
                // A brush passed as the parameter replaces every non-error colour, warning and
                // success alike; only errors keep their own red.
                if (parameter is Brush invalidBrush)
                    return invalidBrush;
                // Error bits are masked out of the negative set, so this test fires only on
                // negative flags that are not errors.
                if ((mediaStatus & (MediaRegistrationStatus.NegativeFlags & ~MediaRegistrationStatus.ErrorFlags)) != 0)
                    return WarningBrush;
                if ((mediaStatus & MediaRegistrationStatus.PositiveFlags) != 0)
                    return OkBrush;
            }

            // Reached for null, unrecognised values and statuses with no error, negative or
            // positive flag; the brush is black at 0x33 alpha, a faint shade rather than fully
            // clear.
            return BlankBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
