using System;

namespace OblaRo.Reporting
{
    /// <summary>
    /// Arguments of the diagnostic and error notices of the legacy report objects
    /// (<see cref="OCSysDiagnosticHandler"/>, <see cref="OCSysErrorHandler"/>).
    /// </summary>
    public class COCSysEventArgs : EventArgs
    {
    }
}
