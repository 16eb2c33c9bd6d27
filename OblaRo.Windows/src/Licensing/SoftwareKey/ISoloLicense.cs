using System.Security.Cryptography.X509Certificates;
using com.softwarekey.Client.Licensing;

namespace OblaRo.Windows.Licensing.SoftwareKey
{
	/// <summary>
	/// Specifies a unique SoftwareKey solo license.
    /// </summary>
	public interface ISoloLicense
	{
		/// <summary>
		/// Validates the license from the activation key with authoritative server.
        /// </summary>
		bool Validate();

		/// <summary>
		/// Gets the last <see cref="LicenseError" /> that occurred.
        /// </summary>
		LicenseError LastError { get; }
	}
}
