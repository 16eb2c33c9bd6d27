using Humanizer.Bytes;

namespace OblaRo.Devices
{
    /// <summary>
    /// A display adapter (graphics card) of the system.
    /// </summary>
    public interface IDisplayAdapter
    {
        string Name { get; }

        string DriverVersion { get; }

        ByteSize VideoMemory { get; }
    }
}
