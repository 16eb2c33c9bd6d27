/*
 * Media type codes, each with an explicit integer value, from Unknown at zero to Link at eleven.
 */
namespace OblaRo.Reporting {
	public enum EOCMediaTypes {
		Unknown     = 0,
		Document    = 1,
		AudioVisual = 2,
		Presentation= 3,
		Page        = 4,
		Segment     = 5,
		Scene       = 6,
		Treatment   = 7,
		Clip        = 8,
		Deposition  = 9,
		Designation = 10,
		Link        = 11,
    }
}
