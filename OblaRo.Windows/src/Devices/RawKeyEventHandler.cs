using System;

namespace OblaRo.Windows.Devices
{
    /// <summary>
    /// Event handler with <see cref="RawKeyEventArgs"/> args.
    /// </summary>
    public delegate void RawKeyEventHandler(Object sender, RawKeyEventArgs args);
}
