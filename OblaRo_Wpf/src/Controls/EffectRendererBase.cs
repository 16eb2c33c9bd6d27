/*
 * Base for renderers that are attached to a CanvasDrawingVisual owner and work against a Target
 * container, which starts out as the owner's Background. Attach and Detach run their hook pairs
 * under SyncLock and flip IsAttached between them. Update runs OnUpdating and runs OnUpdated only
 * when OnUpdating returns true. A nesting counter is raised during every hook sequence, so Update
 * does nothing while the renderer is attaching, detaching or already updating, and hooks cannot
 * re-enter it.
 */
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.Threading;
using System.Windows.Media;

namespace OblaRo.Controls;

public abstract class EffectRendererBase : IHasOwner<CanvasDrawingVisual>, IHasDispatcher
{
    /// <summary>
    /// Count of hook sequences in progress; while it is above zero, Update returns at once.
    /// </summary>
    int _updating;

    protected object SyncLock { get; } = new();

    protected EffectRendererBase(CanvasDrawingVisual owner)
    {
        Owner = owner;
        Target = Owner.Background;
    }

    public void Attach()
    {
        using (var lck = SyncLock.Lock())
        {
            Guard.IsFalse(IsAttached);

            _updating++;

            OnAttaching();

            IsAttached = true;

            OnAttached();

            _updating--;
        }

        // Called after the lock scope ends and the counter is back to zero, so the first update
        // runs only once attachment is complete.
        Update();
    }

    public void Detach()
    {
        using var lck = SyncLock.Lock();

        Guard.IsTrue(IsAttached);

        _updating++;

        OnDetaching();

        IsAttached = false;

        OnDetached();

        _updating--;
    }

    public void Update()
    {
        using var lck = SyncLock.Lock();

        if (IsUpdating || !IsAttached)
        {
            return;
        }

        _updating++;

        if (OnUpdating())
        {
            OnUpdated();
        }

        _updating--;
    }

    public override string ToString()
    {
        return this.ToDiagnostic(Target);
    }

    protected virtual void OnAttaching()
    {
    }

    protected virtual void OnAttached()
    {
    }

    protected virtual void OnDetaching()
    {
    }

    protected virtual void OnDetached()
    {
    }

    protected virtual bool OnUpdating()
    {
        return false;
    }

    protected virtual void OnUpdated()
    {
    }

    bool IsUpdating => _updating > 0;

    protected ContainerVisual Target { get; set; }

    public IDispatcher Dispatcher => ((IHasDispatcher)Owner)?.Dispatcher;

    public bool IsAttached { get; private set; }

    public CanvasDrawingVisual Owner { get; }

    object IHasOwner.Owner => Owner;

    public bool IsMaskRequired { get; protected set; }

    public Thickness MaskPadding { get; protected set; }
}
