/*
 * Reasons a case closes: exiting the application, opening a case, or starting a new one.
 */
namespace OblaRo.Services {
    public enum CaseCloseReason {
        ExitApplication,
        OpenCase,
        NewCase
    }
}
