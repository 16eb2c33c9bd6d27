/*
 * Modes for editing a designation; values one and two are the split modes.
 */
namespace OblaRo.Reporting {
	public enum EOCEditDesignationModes {
		None        = 0,
		SplitBefore = 1, // <==| FOR SPLIT KEYS |
		SplitAfter  = 2, // <==|_________________|
		Extents     = 3,
		Exclude     = 4
    }
}
