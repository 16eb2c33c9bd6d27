namespace OblaRo.Devices;

/// <summary>
/// Something shown on a display: a window or a presentation, which records the display it is on.
/// </summary>
public interface IHasDisplay
{
    /// <summary>
    /// The display the view is shown on; null while none is chosen.
    /// </summary>
    IDisplay? ShownOn { get; set; }
}
