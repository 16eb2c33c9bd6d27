// Stand-in for the SoftwareKey licensing client (not served by the package registry).
namespace com.softwarekey.Client.Licensing
{
    /// <summary>
    /// A licence of the licensing client. The stand-in holds no licence data: nothing in it can
    /// activate or validate a licence, so a licence starts, and stays, with the error of a client
    /// that cannot reach the licence server.
    /// </summary>
    public class License
    {
        /// <summary>Gets or sets the last error met by this licence.</summary>
        public LicenseError LastError { get; set; } = new LicenseError(LicenseError.ServerUnreachable);
    }
}
