/*
 * Presents a System.Printing print queue as an observable printer with a name, status text,
 * readiness and default flag. Refresh runs the queue query on the print context's dispatcher and
 * returns a task that tracks its completion. RefreshInternal re-reads the queue, turns its status
 * flags into text and derives readiness from that text.
 */
using System.Printing;
using System.Threading.Tasks;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Devices;

[ServiceRegistration(ServiceInstanceScope.Singleton, typeof(IMacPrinter), typeof(IPrinter))]
public class MacPrinter : ObservableObject, IMacPrinter
{
    private bool _isDefault;
    private bool _isReady;
    private string _status = string.Empty;
    private string _name = string.Empty;

    public MacPrinter(PrintQueue printQueue, bool isDefault, IPrintContext printContext)
    {
        PrintContext = printContext;
        PrintQueue = printQueue;
        IsDefault = isDefault;
        Name = printQueue.Name;
    }

    /// <summary>
    /// Queue access is marshalled to the dispatcher, so callers on other threads should await the
    /// returned task.
    /// </summary>
    public Task Refresh() => PrintContext.Dispatcher.InvokeAsyncChecked(RefreshInternal);

    private void RefreshInternal()
    {
        PrintQueue.Refresh();
        var queueStatus = PrintQueue.QueueStatus;
        // A queue with flags set, such as Paused, yields their names, for example "Paused"; only
        // None becomes empty text.
        Status = queueStatus == PrintQueueStatus.None ? string.Empty : queueStatus.ToString();
        // An empty or whitespace Status counts as ready; Status is read from the queue above.
        IsReady = string.IsNullOrWhiteSpace(Status);
        Name = PrintQueue.Name;
    }

    protected IPrintContext PrintContext { get; }

    public PrintQueue PrintQueue { get; }

    public string Name
    {
        get => _name;
        set => Notifier.SetProperty(ref _name, value);
    }

    public string Status
    {
        get => _status;
        set => Notifier.SetProperty(ref _status, value);
    }

    public bool IsReady
    {
        get => _isReady;
        set => Notifier.SetProperty(ref _isReady, value);
    }

    public bool IsDefault
    {
        get => _isDefault;
        set => Notifier.SetProperty(ref _isDefault, value);
    }
}
