/*
 * Base class for drag-and-drop listeners. Subclasses track the dragging and dropping state and
 * call the protected raise methods to publish the drag-over, dropping and dropped events. Each
 * raise does nothing when no handler is attached, and handlers receive this listener as the
 * sender.
 */
namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IDragDropListener))]
public abstract class DragDropListener : ServiceBase, IDragDropListener
{
    protected DragDropListener(Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
    }

    public event EventHandler<DragDropEventArgs>? DragOver;
    public event EventHandler<DragDropEventArgs>? Dropping;
    public event EventHandler<DragDropEventArgs>? Dropped;

    protected void RaiseDragOver(DragDropEventArgs args) => DragOver?.Invoke(this, args);
    protected void RaiseDropping(DragDropEventArgs args) => Dropping?.Invoke(this, args);
    protected void RaiseDropped(DragDropEventArgs args) => Dropped?.Invoke(this, args);

    protected abstract bool IsDragging { get; }
    protected abstract bool IsDropping { get; }
}
