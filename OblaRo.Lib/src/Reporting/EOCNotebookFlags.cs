/*
 * Bit flags for notebook entries; only IsMedia, at bit zero, is defined.
 */
using System;

namespace OblaRo.Reporting {
	[Flags] // 1 2 4 8 16
	public enum EOCNotebookFlags {
		IsMedia = (1 << 0),
	}
}
