/*
 * Delegates for diagnostic and error events, both using COCSysEventArgs.
 */
namespace OblaRo.Reporting {
    public delegate void OCSysDiagnosticHandler(object O, COCSysEventArgs Args);
    public delegate void OCSysErrorHandler(object O, COCSysEventArgs Args);
}
