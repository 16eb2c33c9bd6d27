/*
 * Report type codes, with Unknown at zero as the unset value.
 */
namespace OblaRo.Reporting {
	public enum EOCReportTypes {
		Unknown         = 0,
		PresentationRun = 1,
		Transcript      = 2,
    }
}
