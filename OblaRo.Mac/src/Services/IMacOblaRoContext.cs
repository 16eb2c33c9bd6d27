/*
 * Adds a platform interop helper with a full-screen window flag to the application context.
 */
using OblaRo.Devices;

namespace OblaRo.Services;

public interface IInteropHelper
{
    bool ExtendWindowToFullScreen { get; set; }
}

public interface IMacOblaRoContext : IOblaRoContext
{
    public IInteropHelper Interop { get; }
}
