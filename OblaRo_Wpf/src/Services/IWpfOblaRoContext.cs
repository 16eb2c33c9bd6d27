namespace OblaRo.Services;

/// <summary>
/// The application context of the WPF program.
/// </summary>
public interface IWpfOblaRoContext : IOblaRoContext
{
}
