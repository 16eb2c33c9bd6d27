namespace OblaRo.Devices
{
    /// <summary>
    /// The system's keyboard, as the platform's system information gives it.
    /// </summary>
    public interface IKeyboard
    {
    }
}
