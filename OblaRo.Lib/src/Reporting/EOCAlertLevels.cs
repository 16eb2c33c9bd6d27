/*
 * Alert levels, numbered from plain text at zero up to fatal error at four.
 */
namespace OblaRo.Reporting {
	public enum EOCAlertLevels {
		Text             = 0,
		Information      = 1,
		Warning          = 2,
		CriticalError    = 3,
		FatalError       = 4,
	}
}
