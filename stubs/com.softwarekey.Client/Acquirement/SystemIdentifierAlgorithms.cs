// Stand-in for the SoftwareKey licensing client (not served by the package registry).
namespace com.softwarekey.Client.Acquirement
{
    /// <summary>
    /// An algorithm that makes one kind of system identifier, named by its identifier type (the
    /// names the application's validation settings use).
    /// </summary>
    public abstract class SystemIdentifierAlgorithm
    {
        protected SystemIdentifierAlgorithm(string identifierType)
        {
            IdentifierType = identifierType;
        }

        public string IdentifierType { get; }
    }

    /// <summary>Identifies the system by its network adapters.</summary>
    public class NicIdentifierAlgorithm : SystemIdentifierAlgorithm
    {
        public NicIdentifierAlgorithm() : base("NicIdentifier") { }
    }

    /// <summary>Identifies the system by the name of the computer.</summary>
    public class ComputerNameIdentifierAlgorithm : SystemIdentifierAlgorithm
    {
        public ComputerNameIdentifierAlgorithm() : base("ComputerNameIdentifier") { }
    }

    /// <summary>Identifies a licence by its licence ID.</summary>
    public class LicenseIDIdentifierAlgorithm : SystemIdentifierAlgorithm
    {
        public LicenseIDIdentifierAlgorithm() : base("LicenseIDIdentifier") { }
    }

    /// <summary>Which hard disk volumes give their serial numbers.</summary>
    public enum HardDiskVolumeSerialFilterType
    {
        SystemHardDiskVolume,
    }

    /// <summary>Identifies the system by the serial numbers of its hard disk volumes.</summary>
    public class HardDiskVolumeSerialIdentifierAlgorithm : SystemIdentifierAlgorithm
    {
        public HardDiskVolumeSerialIdentifierAlgorithm(HardDiskVolumeSerialFilterType filterType)
            : base("HardDiskVolumeSerialIdentifier")
        {
            FilterType = filterType;
        }

        public HardDiskVolumeSerialFilterType FilterType { get; }
    }
}
