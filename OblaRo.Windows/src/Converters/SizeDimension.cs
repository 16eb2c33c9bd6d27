using System.Windows;

namespace OblaRo.Windows.Converters
{
    /// <summary>
    /// Specifies a size dimension.
    /// </summary>
    public enum SizeDimension
    {
        /// <summary>Width dimension.</summary>
        Width,
        /// <summary>Height dimension.</summary>
        Height
    }
}
