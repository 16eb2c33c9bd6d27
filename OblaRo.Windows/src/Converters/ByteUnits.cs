using System;

namespace OblaRo.Windows.Converters
{
    /// <summary>
    /// Byte units.
    /// </summary>
    public enum ByteUnits
    {
        /// <summary>Display a ByteCound in the most concise unit.</summary>
        Auto,
        /// <summary>Display a ByteCound in Kilobytes (KB).</summary>
        Kilobytes
    }
}
