using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.Services;

/// <summary>
/// State for one print job, created by IPrintService.BeginSession.
/// </summary>
public interface IPrintSession {
	/// <summary>
	/// Edits the platform's 
	/// </summary>
	Task EditProperties();

	IPrinter Printer { get; }

	/// <summary>
	/// A copy of the settings used to initiate this print session.
	/// </summary>
	PrintSettings Settings { get; }

	/// <summary>
	/// When false, EditProperties has nothing to show for this printer.
	/// </summary>
	bool HasProperties { get; }

	/// <summary>
	/// Returns the records to print.
	/// </summary>
	IndexedList<IMediaRecord> Records { get; }

	/// <summary>
	/// The job name given to BeginSession. It may be null.
	/// </summary>
	string JobNameDefault { get; }
}
