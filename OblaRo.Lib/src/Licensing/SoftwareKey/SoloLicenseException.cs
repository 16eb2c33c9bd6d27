using System;
using com = com.softwarekey.Client;

namespace OblaRo.Licensing.SoftwareKey
{
	/// <summary>
	/// A software licensing exception that arises from applying the exchange of license data
	/// to determine license validity.
	/// </summary>
	public class SoloLicenseException : LicenseException
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="OblaRo.Licensing.SoftwareKey.SoloLicenseException"/> class.
		/// </summary>
		/// <param name="error">License error information.</param>
		/// <param name="state">The state of the license such as active, warning, or terminated.</param>
		public SoloLicenseException( com::Licensing.LicenseError error, LicenseState state )
			: base( state )
		{
			// Kept alongside the base state so handlers can read the library's specific error, not
			// just the licence state.
			LicenseError = error;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="OblaRo.Licensing.SoftwareKey.SoloLicenseException"/> class.
		/// </summary>
		/// <param name="error">License error information.</param>
		/// <param name="state">The state of the license such as active, warning, or terminated.</param>
		/// <param name="innerException">Inner license exception.</param>
		public SoloLicenseException( com::Licensing.LicenseError error, LicenseState state, Exception innerException )
			: base( state, innerException )
		{
			LicenseError = error;
		}

		#endregion Constructors

		/// <summary>
		/// Gets the license error that cause this exception.
		/// </summary>
		public com::Licensing.LicenseError LicenseError { get; }
	}
}
