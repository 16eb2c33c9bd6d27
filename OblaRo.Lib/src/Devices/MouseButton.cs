namespace OblaRo.Devices
{
    /// <summary>
    /// A mouse button; None when no button changed.
    /// </summary>
    public enum MouseButton
    {
        None,
        Left,
        Middle,
        Right
    }
}
