#nullable disable
using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Settings;
using System.Threading;

namespace OblaRo.ViewModels;

/// <summary>
/// Base view model implementation.
/// </summary>
public abstract class ViewModelBase : ObservableObject, IViewModel
{
    /// <summary>
    /// Created on first use, so a view model that never allows drops or never shows never creates a
    /// listener.
    /// </summary>
    private readonly Lazy<IDragDropListener> _dropListener;
    /// <summary>
    /// Created on first use. The undo properties below check IsValueCreated so that reading them
    /// never forces creation.
    /// </summary>
    private readonly Lazy<IUndoService>      _undoService;
    private IContextualMenuViewModel _contextualMenuModel;
    private string       _displayName;
    private bool         _isVisible;
    private bool         _isEnabled;
    private bool         _isDropAllowed;
    private bool         _isInitializing;
    private bool         _isInitialized;
    private bool         _hasInputFocus;
    private object       _platformView;
    private ViewModelState _state;

    #region Events

    public event EventHandler VisibleChanged;
    public event EventHandler EnabledChanged;
    public event EventHandler Activated;

    #endregion

    #region ctor

    /// <summary>
    /// Initializes a new instance of the <see cref="ViewModelBase"/> class.
    /// </summary>
    /// <param name="viewModelContext">
    /// The view model dependencies.
    /// </param>
    protected ViewModelBase(IViewModelContext viewModelContext)
    {
        ViewModelContext = viewModelContext;
       _dropListener     = new Lazy<IDragDropListener>(ViewModelContext.CreateDropListener);
       _undoService      = new Lazy<IUndoService>(CreateUndoService);
        // Replace removes every occurrence, not only a suffix. For example "SlideListViewModel"
        // gives "SlideList".
        _displayName     = GetType().Name.Replace("ViewModel", "");
        // Goes through the setters, so VisibleChanged and EnabledChanged fire here, before any
        // derived constructor has run.
        IsEnabled        = true;
        IsVisible        = true;
    }

    #endregion

    #region ICanUndo

    /// <summary>
    /// Performs the undo logic in concrete classes.
    /// </summary>
    public virtual Task Undo()
    {
        // Without a created undo service, CanUndo is false and this finishes at once without
        // creating one.
        return CanUndo ? UndoService.Undo() : Task.CompletedTask;
    }

    /// <summary>
    /// Performs the redo logic in concrete classes.
    /// </summary>
    public virtual Task Redo()
    {
        // Same rule as Undo: nothing is created or run while the service does not exist.
        return CanRedo ? UndoService.Redo() : Task.CompletedTask;
    }

    #endregion

    /// <summary>
    /// Sets whether the view bound collection should update when item changes occur. Automatically disabled when the
    /// view detaches, it must be re-enabled on each attach.
    /// </summary>
    /// <typeparam name="T">
    /// The type of item in the collection.
    /// </typeparam>
    /// <param name="collection">
    /// The view bound collection (IViewBoundCollection&lt;T&gt;) to which to bind.
    /// </param>
    /// <param name="isEnabled">
    /// When true, sets binding to enabled, otherwise, binding is disabled.
    /// </param>
    public void SetViewSynchronizationEnabled<T>(IReadOnlyObservableList<T> collection, bool isEnabled = true)
    {
        NavigationService.SetViewSynchronizationEnabled(collection, isEnabled);
    }
    /// <summary>
    /// Commits all pending updates of the view to the view model.
    /// </summary>
    /// <returns>
    /// True, if any changes were committed, otherwise, false.
    /// </returns>
    public Task<bool> CommitPendingViewChanges()
    {
        return NavigationService.UpdateBindings(this);
    }

    /// <summary>
    /// Called when the view is activated (brought into focus).
    /// </summary>
    public void ViewActivated()
    {
        // The override runs before subscribers to Activated are told.
        OnViewActivated();
        Notifier.RaiseEvent(Activated);
    }

    /// <summary>
    /// Called when the view is attached to the view model.
    /// </summary>
    /// <param name="view">
    /// The (platform) view that is being attached.
    /// </param>
    public void ViewAttached(object view)
    {
        // Replacing the existing view and entering the attached state happen under one lock, so no
        // other thread sees a detached gap between them.
        using (TimedLocker.Lock(SyncLock))
        {
            if (IsViewAttached)
            {
                var existingView = PlatformView;

                // Attaching the same view twice is rejected rather than treated as a detach
                // followed by a re-attach.
                Guard.ReferencesAreNotEqual(view, existingView, nameof(view), "attached");

                // Detaching first returns the state to Detached, which is the only state the
                // attach transition accepts.
                ViewDetached(existingView);
            }

            // Attach is only valid from Detached. Any other state makes the State setter throw.
            TransitionToState(ViewModelState.AttachedFlag);

            PlatformView = view;
        }

        // This runs outside the lock. The menu model is replaced on every attach, and the context
        // may return null.
        ContextualMenuModel = CreateContextualMenuModel();
        // Initialization is not awaited. A fault is only logged and does not stop the attach.
        ContextualMenuModel?.Initialize().HandleFaulted(LogAspect.Tasks_BackgroundOperation);

        OnViewAttaching();
        OnViewAttached();
    }
    protected virtual IContextualMenuViewModel CreateContextualMenuModel()
    {
        return ViewModelContext.CreateContextualMenuModel(this);
    }
    /// <summary>
    /// Called when the view is detached from the view model.
    /// </summary>
    /// <param name="view">
    /// The (platform) view that is being detached.
    /// </param>
    public void ViewDetached(object view)
    {
        var shouldNotify = false;

        using (TimedLocker.Lock(SyncLock))
        {
            // A shown view is first hidden, which passes through Hiding, so that Detached can be
            // reached from Hidden.
            if (IsShown)
            {
                TransitionToState(ViewModelState.Hidden);

                shouldNotify = true;
            }

            // Detaching a view other than the attached one is tolerated only for item view models,
            // and it returns without detaching. The hide above has still taken place.
            if(PlatformView != view)
            {
                Guard.IsOfType<IItemViewModel>(this, GetType().Name);

                return;
            }

            PlatformView = null;

            if (shouldNotify)
            {
                // Called under the lock, after PlatformView is cleared, and only when this call
                // hid the view.
                OnViewDisappeared();
            }

            // Valid only from Hidden or Attached.
            TransitionToState(ViewModelState.Detached);
        }

        // The detach hooks run outside the lock. The early return for a mismatched view skips
        // them.
        OnViewDetaching();
        OnViewDetached();
    }

    /// <summary>
    /// Called when the view is created.
    /// </summary>
    public void ViewCreated()
    {

    }

    /// <summary>
    /// Called when the view is about to appear.
    /// </summary>
    public void ViewAppearing()
    {
        // Valid only from Attached or Hidden. Calling it twice in a row throws.
        TransitionToState(ViewModelState.Showing);

        OnViewAppearing();
    }

    /// <summary>
    /// Called when the view has appeared.
    /// </summary>
    public void ViewAppeared()
    {
        TransitionToState(ViewModelState.Shown);

        // Binding on every show pairs with the unbind in ViewDisappearing. BindDropListener
        // unbinds first, so handlers are never doubled.
        BindDropListener();

        OnViewAppeared();
    }

    /// <summary>
    /// Called when the view is about to disappear.
    /// </summary>
    public void ViewDisappearing()
    {
        // Valid only from Shown.
        TransitionToState(ViewModelState.Hiding);

        UnbindDropListener();

        OnViewDisappearing();
    }

    /// <summary>
    /// Called when the view has disappeared.
    /// </summary>
    public void ViewDisappeared()
    {
        TransitionToState(ViewModelState.Hidden);

        OnViewDisappeared();
    }

    /// <summary>
    /// Destroys the view model.
    /// </summary>
    /// <param name="viewFinishing">
    /// When true, the view is finishing as a result of calling <see cref="ViewDisappeared"/>
    /// </param>
    public void ViewDestroy(bool viewFinishing = true)
    {
        // Valid from Attached or Hidden. From Shown, the transition first runs the disappearing
        // and disappeared steps. From Detached or Destroyed it throws.
        TransitionToState(ViewModelState.Destroyed);
    }

    #region MvxViewModel Implementation

    /// <see cref="IMvxViewModel.SaveState"/>
    public void SaveState(IMvxBundle state)
    {}

    /// <see cref="IMvxViewModel.Prepare"/>
    public void Prepare()
    {}

    /// <see cref="IMvxViewModel.Initialize"/>
    /// <returns>Task</returns>
    public async Task Initialize()
    {
        using (TimedLocker.Lock(SyncLock))
        {
            // A second caller, even one that arrives while the first is still running, returns at
            // once without waiting for it to finish.
            if (_isInitialized || _isInitializing)
            {
                return;
            }

            _isInitializing = true;
        }

        try
        {
            // Awaited outside the lock, so OnInitialize can take time without blocking the
            // lifecycle calls that use the same lock.
            await OnInitialize();
        }
        catch (Exception ex)
        {
            // A failure is logged, and the view model is still marked initialized below.
            // Initialize never runs OnInitialize again.
            Log.Handle(ex, LogAspect.ViewModel_Lifecycle);
        }

        using (TimedLocker.Lock(SyncLock))
        {
            _isInitialized  = true;
            _isInitializing = false;
        }
    }

    /// <see cref="IMvxViewModel.Init"/>
    public void Init(IMvxBundle parameters)
    {
    }

    /// <see cref="IMvxViewModel.ReloadState"/>
    public void ReloadState(IMvxBundle state)
    {
    }

    /// <see cref="IMvxViewModel.Start"/>
    public void Start()
    {
    }

    protected void SaveStateToBundle(IMvxBundle bundle)
    {}

    protected void ReloadFromBundle(IMvxBundle state)
    {}

    #endregion

    /// <summary>
    /// Called to initialize the view model.
    /// </summary>
    /// <remarks>
    /// Override to provide custom logic for setting up the view-model.  An example would be to add sample data here.
    /// </remarks>
    /// <returns>
    /// A task that represents any initialization operations performed in concrete types.
    /// </returns>
    protected virtual Task OnInitialize()
    {
        return Task.CompletedTask;
    }


    /// <summary>
    /// Call to indicate that the view will become the focus of the application.
    /// </summary>
    protected virtual void OnViewActivated()
    {
    }


    /// <summary>
    /// Called when the view has been created, but before <see cref="OnViewAttached"/>.
    /// </summary>
    protected virtual void OnViewAttaching()
    {

    }

    /// <summary>
    /// Called after the view has been attached.
    /// </summary>
    protected virtual void OnViewAttached()
    {

    }

    /// <summary>
    /// Called before the view is detached.
    /// </summary>
    protected virtual void OnViewDetaching()
    {

    }

    /// <summary>
    /// Called after the view is detached.
    /// </summary>
    protected virtual void OnViewDetached()
    {

    }

    /// <summary>
    /// Called before the view has appeared.
    /// </summary>
    protected virtual void OnViewAppearing()
    {
    }

    /// <summary>
    /// Called after the view is shown.
    /// </summary>
    protected virtual void OnViewAppeared()
    {

    }

    /// <summary>
    /// Called before the view has disappeared.
    /// </summary>
    protected virtual void OnViewDisappearing()
    {
    }

    /// <summary>
    /// Called after the view has disappeared.
    /// </summary>
    protected virtual void OnViewDisappeared()
    {

    }

    /// <summary>
    /// Called when the view model is being dragged over.  You must have <see cref="IsDropAllowed"/> set to true to
    /// enable this functionality.
    /// </summary>
    /// <param name="e">
    /// The event object.
    /// </param>
    /// <remarks>
    /// Update <see cref="DragDropEventArgs.Effect"/> to let the OS know of the type of modification being requested.
    ///  </remarks>
    protected virtual void OnDragOver(DragDropEventArgs e)
    {
    }

    /// <summary>
    /// Called when the view model is being dropped.  You must have <see cref="IsDropAllowed"/> set to true to enable
    /// this functionality.
    /// </summary>
    /// <param name="e">
    /// The event object.
    /// </param>
    protected virtual void OnDropped(DragDropEventArgs e) { }


    private void BindDropListener()
    {
        // Unbinding first makes this safe to call repeatedly. Event removal of a handler that was
        // never added does nothing.
        UnbindDropListener();

        // When drops are not allowed, the handlers stay removed.
        if (!IsDropAllowed)
        {
            return;
        }

        DragDropListener.DragOver     += HandleDropListenerDragOver;
        DragDropListener.Dropped      += HandleDropListenerDropped;
    }

    private void UnbindDropListener()
    {
        // This reads DragDropListener, which creates the listener if it does not exist yet.
        DragDropListener.DragOver     -= HandleDropListenerDragOver;
        DragDropListener.Dropped      -= HandleDropListenerDropped;
    }

    private IUndoService CreateUndoService()
    {
        var service = ViewModelContext.CreateUndoService();

        // Hooks the change notification before any caller sees the service, so the undo properties
        // always follow its changes.
        service.Changed += UndoService_Changed;

        return service;
    }

    private void HandleDropListenerDropped(object sender, DragDropEventArgs e)
    {
        try
        {
            // Checked again at event time in case IsDropAllowed changed while the handler was
            // still bound.
            if (IsDropAllowed)
            {
                OnDropped(e);
            }
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.DragAndDrop);
        }
    }

    private void HandleDropListenerDragOver(object sender, DragDropEventArgs e)
    {
        try
        {
            if (IsDropAllowed)
            {
                OnDragOver(e);
            }
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.DragAndDrop);
        }
    }

    private void UndoService_Changed(object sender, EventArgs e)
    {
        // All four undo properties depend on the service, so any change to it refreshes all of
        // them.
        OnPropertyChanged(nameof(CanRedo));
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(UndoCaption));
        OnPropertyChanged(nameof(RedoCaption));
    }

    private void TransitionToState(ViewModelState to)
    {
        // Moving into the current state is always an error, so repeating a lifecycle call throws
        // instead of being ignored.
        if (to == State)
        {
            Guard.ThrowUnexpected(nameof(TransitionToState));
        }

        using(TimedLocker.Lock(SyncLock))
        {
            // Tracks whether the view has been shown since the latest attach. It is reset on
            // attach and set on reaching Shown.
            switch (to)
            {
                case ViewModelState.AttachedFlag:
                    HasShownSinceAttached = false;
                    break;
                case ViewModelState.Shown:
                    HasShownSinceAttached = true;
                    break;
                default:
                    break;
            }

            var from = State;

            // Fills in missing intermediate steps by calling the public lifecycle methods. These
            // call back into this method and move State first. For example, Shown from Hidden
            // passes through Showing before the final assignment below.
            switch (to)
            {
                case ViewModelState.Detached:
                    // EqualsAny with one value compares for exactly that value.
                    if(from.EqualsAny(ViewModelState.Shown))
                    {
                        ViewDisappearing();
                        ViewDisappeared();
                    }
                    break;
                case ViewModelState.Shown:
                    // Covers ViewAppeared arriving without a preceding ViewAppearing.
                    if(from.EqualsAny(ViewModelState.AttachedFlag, ViewModelState.Hidden))
                    {
                        ViewAppearing();
                    }
                    break;
                case ViewModelState.Hidden:
                    // A hide directly from Shown first passes through Hiding, which is the only
                    // state from which Hidden is valid.
                    if(from.EqualsAny(ViewModelState.Shown))
                    {
                        ViewDisappearing();
                    }
                    break;
                case ViewModelState.Destroyed:
                    if(from.EqualsAny(ViewModelState.Shown))
                    {
                        ViewDisappearing();
                        ViewDisappeared();
                    }
                    break;
                default:
                    break;
            }

            // The setter checks the transition again and throws if the step is not allowed.
            State = to;
        }
    }

    #region Lifecycle

    /// <summary>
    /// Every state except Detached carries AttachedFlag. IsViewAttached relies on this, and it is
    /// why Attached and AttachedFlag share one value.
    /// </summary>
    [Flags]
    private enum ViewModelState
    {
        AttachedFlag    = 0b00000001,
        DestroyedFlag   = 0b00000010,
        ShowingFlag     = 0b00010000,
        ShownFlag       = 0b00100000,
        HidingFlag      = 0b01000000,
        HiddenFlag      = 0b10000000,
        Detached        = 0,
        Attached        = AttachedFlag,
        Showing         = ShowingFlag   | AttachedFlag,
        Shown           = ShownFlag     | AttachedFlag,
        Hiding          = HidingFlag    | AttachedFlag,
        Hidden          = HiddenFlag    | AttachedFlag,
        Destroyed       = DestroyedFlag | AttachedFlag,
    }
    private ViewModelState State
    {
        get
        {
            return _state;
        }
        set
        {
            using (TimedLocker.Lock(SyncLock))
            {
                var from = State;

                // The only allowed steps are Detached > Attached > Showing > Shown > Hiding >
                // Hidden > Showing. Detached and Destroyed can be reached from Attached or Hidden.
                if ((value == ViewModelState.Detached && from.EqualsAny(ViewModelState.Hidden, ViewModelState.AttachedFlag)) // detach
                || (value == ViewModelState.AttachedFlag && from.EqualsAny(ViewModelState.Detached))                         // attach
                || (value == ViewModelState.Showing && from.EqualsAny(ViewModelState.AttachedFlag, ViewModelState.Hidden))  // showing
                || (value == ViewModelState.Shown && from.EqualsAny(ViewModelState.Showing))                                 // shown
                || (value == ViewModelState.Hiding && from.EqualsAny(ViewModelState.Shown))                                  // hiding
                || (value == ViewModelState.Hidden && from.EqualsAny(ViewModelState.Hiding))                                 // hidden
                || (value == ViewModelState.Destroyed && from.EqualsAny(ViewModelState.AttachedFlag, ViewModelState.Hidden)) // destruct
                )
                {
                    _state = value;

                    // The derived flags are raised together with State, because each one is
                    // computed from it.
                    OnPropertyChanged(nameof(IsShown));
                    OnPropertyChanged(nameof(IsViewReady));
                    OnPropertyChanged(nameof(State));
                }
                else
                {
                    Guard.Throw(new InvalidOperationException($"Invalid view model state transition: {from} > {value}"));
                }
            }
        }
    }

    /// <summary>
    /// Returns true if attached to view land has since become visible at least once, false otherwise.
    /// </summary>
    protected bool HasShownSinceAttached
    {
        get;
        private set;
    }

    /// <summary>
    /// Gets whether or not the view is being shown.
    /// </summary>
    public bool IsShown => State == ViewModelState.Shown;

    /// <summary>
    /// Returns true when view model object state is ready for showing/hiding, false otherwise.
    /// </summary>
    public virtual bool IsViewReady => IsViewAttached && State != ViewModelState.Destroyed;

    /// <summary>
    /// Gets whether a platform view is attached to the view model.
    /// </summary>
    public bool IsViewAttached => State.HasFlag(ViewModelState.AttachedFlag);

    #endregion

    /// <summary>
    /// Gets the view model context.
    /// </summary>
    /// <remarks>
    /// Used to configure the view model instance in terms of reusable dependencies and to explicitly
    /// share dependencies between view models when applicable.
    /// </remarks>
    public IViewModelContext ViewModelContext
    {
        get;
    }
    /// <summary>
    /// Gets the application context.
    /// </summary>
    public IOblaRoContext OblaRoContext => ViewModelContext.OblaRoContext;

    /// <summary>
    /// Gets the drag drop listener for this view model.
    /// </summary>
    public IDragDropListener DragDropListener => _dropListener.Value;

    /// <summary>
    /// Gets the undo service.
    /// </summary>
    public virtual IUndoService UndoService => _undoService.Value;

    /// <summary>
    /// Gets commands for the app.
    /// </summary>
    public ICommands Commands => ViewModelContext.CommandManager.Commands;

    /// <summary>
    /// Gets the contextual menu model if it exists.
    /// </summary>
    public IContextualMenuViewModel ContextualMenuModel
    {
        get => _contextualMenuModel;
        private set => Notifier.SetProperty(ref _contextualMenuModel, value);
    }

    /// <summary>
    /// Indicates whether drag operations are allowed on this view model
    /// </summary>
    public bool IsDropAllowed
    {
        get => _isDropAllowed;
        set
        {
            // The out overload updates the field without raising the change, so the listener is
            // rebound before the property change is announced.
            if (!Notifier.SetProperty(ref _isDropAllowed, value, out _))
            {
                return;
            }

            // Enabling drops binds at once, even while the view is not shown.
            UnbindDropListener();

            if (value)
            {
                BindDropListener();
            }

            OnPropertyChanged(nameof(IsDropAllowed));
        }
    }

    /// <summary>
    /// Gets or sets the display name for the view model.
    /// </summary>
    public virtual string DisplayName
    {
        get => _displayName;
        set => Notifier.SetProperty(ref _displayName, value);
    }

    /// <summary>
    /// Gets or sets whether the view model has the input focus.
    /// </summary>
    public bool HasInputFocus
    {
        get => _hasInputFocus;
        set => Notifier.SetProperty(ref _hasInputFocus, value);
    }

    /// <summary>
    /// Gets or sets whether the view model is visible.
    /// </summary>
    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            // The field is updated first. VisibleChanged is raised before the property change, and
            // neither is raised when the value is unchanged.
            if (!Notifier.SetProperty(ref _isVisible, value, out _))
            {
                return;
            }

            Notifier.RaiseEvent(VisibleChanged);

            OnPropertyChanged(nameof(IsVisible));
        }
    }

    /// <summary>
    /// Gets or sets whether the view model is enabled for interaction.
    /// </summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // Same order as IsVisible: EnabledChanged first, then the property change, and only on
            // an actual change.
            if (!Notifier.SetProperty(ref _isEnabled, value, out _))
            {
                return;
            }

            Notifier.RaiseEvent(EnabledChanged);

            OnPropertyChanged(nameof(IsEnabled));
        }
    }

    /// <summary>
    /// Gets the platform view that the view model is attached to.
    /// </summary>
    /// <remarks>
    /// This saves setting a view model property in the platform view itself, which
    /// I find to be annoying. It also saves you from type casting the view when you
    /// want to gain access to it in a view model.
    /// </remarks>
    public object PlatformView
    {
        get => _platformView;
        private set
        {
            if (!Notifier.SetProperty(ref _platformView, value, out _))
            {
                return;
            }

            // IsViewAttached is raised here as well as when State changes, because attach and
            // detach change both.
            OnPropertyChanged(nameof(IsViewAttached));
            OnPropertyChanged(nameof(PlatformView));
        }
    }

    /// <summary>
    /// Gets whether the view will accept input focus.
    /// </summary>
    public virtual bool IsInputFocusable => false;

    /// <summary>
    /// Gets whether the app is shutting down.
    /// </summary>
    public bool IsAppShuttingDown => ViewModelContext.IsAppShuttingDown;

    /// <see cref="ICanUndo.CanUndo"/>
    public virtual bool CanUndo => _undoService.IsValueCreated && UndoService.CanUndo;
    /// <see cref="ICanUndo.CanRedo"/>
    public virtual bool CanRedo => _undoService.IsValueCreated && UndoService.CanRedo;
    /// <see cref="ICanUndo.UndoCaption"/>
    public virtual string UndoCaption
    {
        get
        {
            // Before the service exists, a fixed caption is returned rather than creating the
            // service.
            return !_undoService.IsValueCreated ? "Undo" : UndoService.UndoCaption;
        }
    }
    /// <see cref="ICanUndo.RedoCaption"/>
    public virtual string RedoCaption
    {
        get
        {
            return !_undoService.IsValueCreated ? "Redo" : UndoService.RedoCaption;
        }
    }

    /// <see cref="IMvxViewModel.InitializeTask"/>
    public MvxNotifyTask InitializeTask { get; set; }

    /// <summary>
    /// Gets app settings.
    /// </summary>
    public IAppSettings AppSettings => ViewModelContext.AppSettings;

    /// <summary>
    /// Gets the navigation service.
    /// </summary>
    public INavigationService NavigationService => ViewModelContext.NavigationService;
}
