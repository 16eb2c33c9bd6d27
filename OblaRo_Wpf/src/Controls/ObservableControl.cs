/*
 * Grid base that turns WPF lifecycle events into overridable hooks and publishes its own size
 * through notifying properties. On the first Loaded it measures ActualWidth and ActualHeight into
 * Bounds, subscribes to LayoutUpdated to keep Bounds current, and then calls OnLoading and
 * OnLoaded; Unloaded removes that subscription and calls OnUnloaded. Property changes are raised
 * through an AsyncNotifier. Callers can suspend notifications with scopes that may also lock
 * SyncRoot and include scopes supplied by subclasses.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using OblaRo.Spatial;
using OblaRo.Utils;
using OblaRo.Extensions;
using OblaRo.Threading;
using Size = OblaRo.Spatial.Size;

namespace OblaRo.Controls;

public class ObservableControl : Grid, ISender, IHasDispatcher
{
    /// <summary>
    /// Guards against repeated Loaded or Unloaded events, so the LayoutUpdated handler is added and
    /// removed once per load.
    /// </summary>
    bool _isLoaded;
    Size _size;
    Extent _bounds;
    int _zIndex;

    public ObservableControl()
    {
        UseLayoutRounding = true;
        DispatcherProxy = new DispatcherProxy(Dispatcher);
        SyncRoot = new object();
        Notifier = new AsyncNotifier(this);

        Loaded += HandleLoaded;
        Unloaded += HandleUnloaded;
        DataContextChanged += HandleDataContextChanged;
    }

    public virtual bool IsEquivalent(object other)
    {
        return IsEquivalent(other, Tolerance.DefaultOffset);
    }

    /// <summary>
    /// Base equivalence is reference identity; the tolerance is ignored here and exists for
    /// overrides.
    /// </summary>
    public virtual bool IsEquivalent(object other, Tolerance tolerance = default(Tolerance))
    {
        return other == this;
    }
    
    public NotifySynchronizationScope BeginNotifySynchronizationScope(bool propagate = false)
    {
        return Notifier.BeginSynchronizationScope();
    }

    public NotifySuspensionScope BeginNotifySuspensionScope(bool propagate = false)
    {
        return BeginNotifySuspensionScopeInternal(propagate);
    }

    /// <summary>
    /// Works like a normal suspension but also holds SyncRoot until the returned scope is disposed.
    /// </summary>
    protected IDisposable BeginNotifySuspensionScopeLocked(bool propagate = false)
    {
        return BeginNotifySuspensionScopeInternal(propagate, true);
    }

    public override string ToString()
    {
        return this.ToDiagnostic();
    }

    protected virtual IEnumerable<NotifySuspensionScope> PropagateSuspension()
    {
        return Array.Empty<NotifySuspensionScope>();
    }

    protected virtual void BindDataContext(object dataContext)
    {
    }

    protected virtual void UnbindDataContext(object dataContext)
    {
    }

    protected virtual void OnLoading()
    {
    }

    protected virtual void OnLoaded()
    {
    }

    protected virtual void OnUnloaded()
    {
    }

    protected virtual void OnZIndexChanged()
    {
    }

    protected virtual void OnSizeChanged()
    {
    }

    protected virtual void OnBoundsChanged()
    {
    }

    protected virtual void OnDataContextChanged(object value, object previous)
    {
    }
    
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        Notifier.RaisePropertyChanged(new PropertyChangedEventArgs(propertyName), false);
    }

    private void UpdateBounds()
    {
        var oldBounds = Bounds;
        var viewWidth = (float)ActualWidth;
        var viewHeight = (float)ActualHeight;

        // Compares with tolerance after narrowing to float, so layout passes that leave the size
        // unchanged raise no Bounds change.
        if (oldBounds.Width.IsEquivalent(viewWidth) && oldBounds.Height.IsEquivalent(viewHeight))
        {
            return;
        }

        Bounds = new Extent(viewWidth, viewHeight);
    }

    private NotifySuspensionScope BeginNotifySuspensionScopeInternal(bool propagate, bool doLock = false)
    {
        // Neither propagation nor locking was requested, so the notifier's own scope is returned
        // directly.
        if (!propagate && !doLock)
        {
            return Notifier.BeginSuspensionScope();
        }

        IDisposable lck = null;

        try
        {
            if (doLock)
            {
                lck = SyncRoot.Lock(true);
            }

            // Subclass scopes come first and this control's scope last; all are bundled into one
            // scope whose release action also frees the lock.
            List<NotifySuspensionScope> scopes = new();

            if (propagate)
            {
                scopes.AddRange(PropagateSuspension());
            }

            scopes.Add(Notifier.BeginSuspensionScope());

            return new LockedNotifySuspensionScope(() =>
            {
                lck?.Dispose();
            }, scopes.ToArray());
        }
        catch (Exception)
        {
            // If taking a child scope or building the bundle fails, the lock taken above is
            // released before rethrowing, so it is not left held.
            lck?.Dispose();
            throw;
        }
    }

    private void HandleLoaded(object sender, RoutedEventArgs e)
    {
        if (_isLoaded)
        {
            return;
        }
        
        _isLoaded = true;
        
        // Bounds is computed before the hooks run, so OnLoading and OnLoaded see the laid-out
        // size.
        UpdateBounds();
        
        LayoutUpdated += HandleLayoutUpdated;

        OnLoading();
        OnLoaded();
    }

    private void HandleUnloaded(object sender, RoutedEventArgs e)
    {
        if (!_isLoaded)
        {
            return;
        }
        
        _isLoaded = false;
        
        LayoutUpdated -= HandleLayoutUpdated;
        
        OnUnloaded();
    }

    private void HandleDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        var oldContext = e.OldValue;
        var newContext = e.NewValue;

        // The old context is unbound before the new one is bound; a null on either side skips that
        // step, but OnDataContextChanged always runs.
        if (oldContext != null)
        {
            UnbindDataContext(oldContext);
        }

        if (newContext != null)
        {
            BindDataContext(newContext);
        }

        OnDataContextChanged(newContext, oldContext);
    }

    private void HandleLayoutUpdated(object sender, EventArgs e)
    {
        UpdateBounds();
    }
    
    PropertyChangedEventHandler ISender.PropertyChanged => PropertyChanged;

    bool ISender.IsNotifyingSynchronously => Notifier.IsNotifyingSynchronously;

    protected object SyncRoot { get; }
        
    public new event PropertyChangedEventHandler PropertyChanged;
    
    protected IDispatcher DispatcherProxy { get; }

    IDispatcher IHasDispatcher.Dispatcher => DispatcherProxy;

    protected AsyncNotifier Notifier { get; }

    public Extent Bounds
    {
        get => _bounds;
        private set
        {
            // SetProperty returning false means the value is unchanged and nothing else runs.
            // Otherwise Size is updated first, so its hook and notification come before
            // OnBoundsChanged and the Bounds notification.
            if (!Notifier.SetProperty(ref _bounds, value))
            {
                return;
            }
                
            Size = value.Size;

            OnBoundsChanged();
            OnPropertyChanged();
        }
    }
        
    public Size Size
    {
        get => _size;
        private set
        {
            if (!Notifier.SetProperty(ref _size, value))
            {
                return;
            }
                
            OnSizeChanged();
            OnPropertyChanged();
        }
    }

    public int ZIndex
    {
        get => _zIndex;
        set
        {
            // Panel.ZIndex on this element is always written, but OnZIndexChanged fires only when
            // the cached value actually differs.
            var prev = ZIndex;
            
            SetZIndex(this, value);

            _zIndex = value;
            
            if (prev != value)
            {
                OnZIndexChanged();
            }
        }
    }
}
