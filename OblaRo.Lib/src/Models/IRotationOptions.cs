using OblaRo.Drawing;

namespace OblaRo.Models {
	/// <summary>
	/// Defines an interface to the editable properties of a media record.
	/// </summary>
	public interface IRotationOptions : IMediaOptions {
		/// <summary>Gets or sets the rotation of the media in counter clockwise degrees.</summary>
		float RotationDegrees { get; set; }
	}
}
