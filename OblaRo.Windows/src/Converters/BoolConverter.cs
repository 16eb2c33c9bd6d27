/*
 * Two sealed specializations of the generic BoolConverter that only set its true and false
 * results: Visible or Collapsed for visibility, 1.0 or 0.0 for doubles.
 */
using System.Windows.Data;

namespace OblaRo.Windows.Converters
{
    [ValueConversion(typeof(bool), typeof(System.Windows.Visibility))]
    public sealed class BoolToVisibilityConverter : BoolConverter<System.Windows.Visibility>
    {
        public BoolToVisibilityConverter()
        {
            TrueValue = System.Windows.Visibility.Visible;
            // Collapsed rather than Hidden, so an element bound to false takes no layout space.
            FalseValue = System.Windows.Visibility.Collapsed;
        }
    }

    [ValueConversion(typeof(bool), typeof(double))]
    public sealed class BoolToDoubleConverter : BoolConverter<double>
    {
        public BoolToDoubleConverter()
        {
            TrueValue = 1.0d;
            FalseValue = 0.0d;
        }
    }
}
