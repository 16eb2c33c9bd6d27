// Stand-in for the SoftwareKey licensing client (not served by the package registry).
using System;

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

        /// <summary>The licence's ID; 0, as the stand-in holds no licence.</summary>
        public int LicenseID { get; }

        /// <summary>The date the licence ends; none, as the stand-in holds no licence.</summary>
        public DateTime EffectiveEndDate { get; } = DateTime.MinValue;

        /// <summary>The ID of this installation's activation; none, as the stand-in holds no licence.</summary>
        public string InstallationID { get; } = string.Empty;

        /// <summary>
        /// Reads a licence file. The stand-in cannot read the licence server's files, so no file
        /// loads.
        /// </summary>
        public bool LoadFile(string path) => false;

        /// <summary>Validates the licence; the stand-in holds none, so validation fails.</summary>
        public bool Validate() => false;

        /// <summary>
        /// Activates the licence with the licence server; the stand-in never reaches the server.
        /// </summary>
        public bool ActivateOnline(int licenseId, string password) => false;

        /// <summary>
        /// Releases the licence's activation with the licence server; the stand-in never reaches
        /// the server.
        /// </summary>
        public bool DeactivateOnline() => false;

        /// <summary>
        /// Activates the licence with the response codes the licence server gave for the request
        /// codes; the stand-in checks no code, so nothing activates.
        /// </summary>
        public bool Activate(int licenseId, string password, int requestCode1, int requestCode2, int responseCode1, int responseCode2) => false;
    }
}
