// Stand-in for the SoftwareKey licensing client (not served by the package registry).
namespace com.softwarekey.Client.Licensing
{
    /// <summary>
    /// An error of the licensing client: a number and, where the licence server answered, the
    /// server's own (extended) number.
    /// </summary>
    public class LicenseError
    {
        /// <summary>The licence server cannot be reached from this client.</summary>
        internal const int ServerUnreachable = 9101;

        public LicenseError(int errorNumber)
            : this(errorNumber, 0)
        {
        }

        internal LicenseError(int errorNumber, int extendedErrorNumber)
        {
            ErrorNumber = errorNumber;
            ExtendedErrorNumber = extendedErrorNumber;
        }

        public int ErrorNumber { get; }

        public int ExtendedErrorNumber { get; }

        public override string ToString() =>
            ExtendedErrorNumber > 0 ? $"{ErrorNumber}-{ExtendedErrorNumber}" : ErrorNumber.ToString();
    }
}
