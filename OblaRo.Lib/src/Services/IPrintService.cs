using System.Threading.Tasks;
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Controller;
using OblaRo.Controller.Workspace;
using OblaRo.Devices;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Services;

/// <summary>
/// Describes PrintService functionality that is common between platforms (Xaml right now).
/// </summary>
public interface IPrintService {
	/// <summary>
	/// Settings are copied into the session, so later edits to the passed settings do not affect
	/// it.
	/// </summary>
	Task<IPrintSession> BeginSession(IPrinter printer, PrintSettings settings, string jobNameDefault = null);

	/// <summary>
	/// Prints the session's Records.
	/// </summary>
	Task Print(IPrintSession session, IExecutionStatus status);

	/// <summary>
	/// Returns the current print context.
	/// </summary>
	IPrintContext PrintContext { get; }
}
