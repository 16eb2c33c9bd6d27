using System;
using System.Printing;
using System.Threading.Tasks;
using OblaRo.Printing;
using OblaRo.Threading;

namespace OblaRo.Devices;

/// <summary>
/// A Windows print queue as a printer. The queue is read where it was enumerated, on the print
/// context's dispatcher: at creation and on each <see cref="Refresh"/>.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IWindowsPrinter))]
public class WindowsPrinter : ObservableObject, IWindowsPrinter
{
	private readonly Lazy<IPrintContext> _printContext;
	private string _name = string.Empty;
	private string _status = string.Empty;
	private bool _isReady;
	private bool _isDefault;
	private bool _isShared;
	private string _hostname = string.Empty;

	public WindowsPrinter(PrintQueue printQueue, bool isDefault, Lazy<IPrintContext> printContext)
	{
		_printContext = printContext;
		PrintQueue = printQueue;
		IsDefault = isDefault;
		ReadQueue();
	}

	public PrintQueue PrintQueue { get; }

	/// <summary>
	/// Reads the queue again on the print context's dispatcher.
	/// </summary>
	public Task Refresh() => _printContext.Value.Dispatcher.InvokeAsyncChecked(() =>
	{
		PrintQueue.Refresh();
		ReadQueue();
	});

	private void ReadQueue()
	{
		Name = PrintQueue.Name;
		var status = PrintQueue.QueueStatus;
		// The flags' names ("PaperJam, Offline") are what the print dialog shows of a printer
		// that is not ready.
		Status = status == PrintQueueStatus.None ? string.Empty : status.ToString();
		IsReady = status == PrintQueueStatus.None;
		IsShared = PrintQueue.IsShared;
		Hostname = PrintQueue.HostingPrintServer?.Name?.TrimStart('\\') ?? string.Empty;
	}

	public string Name
	{
		get => _name;
		private set => Notifier.SetProperty(ref _name, value);
	}

	public string Status
	{
		get => _status;
		private set => Notifier.SetProperty(ref _status, value);
	}

	public bool IsReady
	{
		get => _isReady;
		private set => Notifier.SetProperty(ref _isReady, value);
	}

	public bool IsDefault
	{
		get => _isDefault;
		private set => Notifier.SetProperty(ref _isDefault, value);
	}

	public bool IsShared
	{
		get => _isShared;
		private set => Notifier.SetProperty(ref _isShared, value);
	}

	public string Hostname
	{
		get => _hostname;
		private set => Notifier.SetProperty(ref _hostname, value);
	}
}
