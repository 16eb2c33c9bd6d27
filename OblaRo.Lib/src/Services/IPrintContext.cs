using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Controller;
using OblaRo.Drawing;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.Services;

/// <summary>
/// Describes all properties and functions that are common to both OblaRo.UWP's PrintContext and
/// OblaRo.WPF's PrintContext.
/// </summary>
public interface IPrintContext : ICanvasContext {
	/// <summary>
	/// This can be slow, so progress and cancellation go through status. GetPageInfoOp tracks the
	/// running call.
	/// </summary>
	IReadOnlyArray<PrinterPageInfo> GetPageInfo(IPrintSession session, IExecutionStatus status);
	WorkOperation GetPageInfoOp { get; }

	/// <summary>
	/// The service that owns this context.
	/// </summary>
	IPrintService PrintService { get; }
}
