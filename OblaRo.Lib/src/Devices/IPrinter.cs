using System.ComponentModel;

namespace OblaRo.Devices
{
    /// <summary>
    /// A printer known to the system. Its state is read again by <see cref="Refresh"/>.
    /// </summary>
    public interface IPrinter : INotifyPropertyChanged
    {
        string Name { get; }

        /// <summary>
        /// What the printer last reported; empty when it has nothing to report.
        /// </summary>
        string Status { get; }

        bool IsReady { get; }

        bool IsDefault { get; }

        /// <summary>
        /// Whether the printer is shared from another computer, named by <see cref="Hostname"/>.
        /// </summary>
        bool IsShared { get; }

        string Hostname { get; }

        Task Refresh();
    }
}
