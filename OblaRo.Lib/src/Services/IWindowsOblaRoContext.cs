namespace OblaRo.Services;

/// <summary>
/// The application context of the Windows programs (the main program and the Preferences Utility).
/// </summary>
public interface IWindowsOblaRoContext : IOblaRoContext
{
}
