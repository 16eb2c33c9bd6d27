namespace OblaRo.Models {

	/// <summary>
	/// Specifies the registration type of a media record that server as part of a notebook entry.
	/// </summary>
	public enum MediaRegistrationType {

		/// <summary>Unspecified.</summary>
		Unknown = 0,

		/// <summary>Document Registration.</summary>
		Document = 1,

		/// <summary>Audio/Video Registration.</summary>
		AudioVisual = 2,

		/// <summary>Deposition Video Registration.</summary>
		Deposition = 3,

		/// <summary>Multi-Page Registration</summary>
		MultiPage = 4,

		/// <summary>Mixed (standard and oversized pages) Registration</summary>
		Mixed = 5,
	}
}
