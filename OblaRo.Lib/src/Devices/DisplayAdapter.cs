using Autofac;
using Humanizer.Bytes;
using OblaRo.Extensions;

namespace OblaRo.Devices
{
    /// <summary>
    /// Represents a Windows Desktop display adapter.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IDisplayAdapter) })]
    public class DisplayAdapter : ConstructibleObject<DisplayAdapter>, IDisplayAdapter
    {
        #region Fields

        private string _name;
        private string _driverVersion;
        private ByteSize _videoMemory;

        #endregion
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DisplayAdapter"/> class.
        /// </summary>
        public DisplayAdapter()
        {
        }

        #endregion
        #region Methods

        /// <inheritdoc />
        public override void CopyTo(DisplayAdapter destination, bool deepCopy = false)
        {
            destination.Name = Name;
            destination.DriverVersion = DriverVersion;
            destination.VideoMemory = VideoMemory;
        }

        /// <inheritdoc />
        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (other is not DisplayAdapter otherDisplay)
            {
                return false;
            }

            // Compared exactly. The tolerance argument has no effect on adapter equivalence.
            if (DriverVersion != otherDisplay.DriverVersion)
            {
                return false;
            }

            if (Name != otherDisplay.Name)
            {
                return false;
            }

            // ByteSize is compared by value, so equal byte counts match regardless of how each
            // value was constructed.
            if (VideoMemory != otherDisplay.VideoMemory)
            {
                return false;
            }

            return true;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return this.ToDiagnostic(Name, DriverVersion);
        }

        #endregion
        #region Properties

        /// <summary>
        /// Gets/sets the adapter's friendly name.
        /// This value is two-way bound, but should only be used as read-only.
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                var changed = Notifier.SetProperty(ref _name, value, out _);
                if (!changed)
                {
                    return;
                }
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Gets/sets the adapter's driver version.
        /// This value is two-way bound, but should only be used as read-only.
        /// </summary>
        public string DriverVersion
        {
            get => _driverVersion;
            set
            {
                var changed = Notifier.SetProperty(ref _driverVersion, value, out _);
                if (!changed)
                {
                    return;
                }
                OnPropertyChanged(nameof(DriverVersion));
            }
        }

        /// <summary>
        /// Gets/sets the adapter's size in bytes of the adapter's hardware memory.
        /// This value is two-way bound, but should only be used as read-only.
        /// </summary>
        public ByteSize VideoMemory
        {
            get => _videoMemory;
            set
            {
                var changed = Notifier.SetProperty(ref _videoMemory, value, out _);
                if (!changed)
                {
                    return;
                }
                OnPropertyChanged(nameof(VideoMemory));
            }
        }

        #endregion
    }
}
