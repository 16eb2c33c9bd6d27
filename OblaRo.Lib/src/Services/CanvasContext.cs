/*
 * Tracks a set of canvas view models and derives from them a shared logical canvas size and a
 * pixel resolution. Registering or unregistering a view model, or a change in one's available
 * resolution or visibility, queues UpdateSize on the thread pool. UpdateSize picks a preferred
 * aspect, fits a size against the registered items' available resolutions, scales it, and asks the
 * media context for the nearest supported resolution. It then stores Size and Resolution, whose
 * setters raise the changing, changed and property-changed notifications. Renderers, timeline
 * models and tuning models come from injected factories.
 */
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.ViewModels.Presentation;
using OblaRo.ViewModels;
using OblaRo.Violet.Services;
using OblaRo.Settings;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Collections;

namespace OblaRo.Services;

/// <summary>
/// A container that encapsulates the canvas, compositing and rendering view models.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ICanvasContext))]
public class CanvasContext : ViewModelContext, ICanvasContext
{
    /// <summary>
    /// Registered view models; UpdateSize reads a read-only view of this list, and membership
    /// decides which items take part in the resolution calculation.
    /// </summary>
    protected ObservableList<ICanvasViewModel> ViewModelsInternal { get; } = [];

    private readonly Func<ICanvasList, ICanvasRenderer> _rendererFactory;
    private readonly Func<ITuningViewModel> _tuningModelFactory;
    private readonly Func<ITimelineViewModel> _timelineModelFactory;
    private readonly IKeyHookService _keyHookService;
    private SizeI _resolution;
    private Size _size;

    public event EventHandler<ValueChangeEventArgs<SizeI>>? ResolutionChanging;
    public event EventHandler<ValueChangeEventArgs<SizeI>>? ResolutionChanged;
    public event EventHandler<ValueChangeEventArgs<Size>>? SizeChanging;
    public event EventHandler<ValueChangeEventArgs<Size>>? SizeChanged;

    public CanvasContext(IWorkList workList, Func<ITuningViewModel> tuningModelFactory, Func<ITimelineViewModel> timelineModelFactory, Func<ICanvasList, ICanvasRenderer> rendererFactory,
                         Func<IViewModel, IContextualMenuViewModel> contextualMenuModelFactory, Func<IDragDropListener> dropListenerFactory, Func<IUndoService> undoServiceFactory,
                         IClipboardService clipboard, INavigationService navigationService, IMediaContext mediaContext, IKeyHookService keyHookService, IViewModelThreadDispatcher dispatcher,
                         ICommandManager commandManager, IOblaRoContext oblaRoContext)
        : this(null, workList, tuningModelFactory, timelineModelFactory, rendererFactory, contextualMenuModelFactory, dropListenerFactory,
               undoServiceFactory, clipboard, navigationService, mediaContext, keyHookService, dispatcher, commandManager, oblaRoContext) { }

    /// <summary>
    /// The public constructor passes null settings, so it always ends up with a fresh
    /// CanvasSettings; derived classes can supply their own settings.
    /// </summary>
    protected CanvasContext(ICanvasSettings? settings, IWorkList workList, Func<ITuningViewModel> tuningModelFactory, Func<ITimelineViewModel> timelineModelFactory,
                            Func<ICanvasList, ICanvasRenderer> rendererFactory, Func<IViewModel, IContextualMenuViewModel> contextualMenuModelFactory,
                            Func<IDragDropListener> dropListenerFactory, Func<IUndoService> undoServiceFactory,
                            IClipboardService clipboard, INavigationService navigationService, IMediaContext mediaContext, IKeyHookService keyHookService, IDispatcher dispatcher,
                            ICommandManager commandManager, IOblaRoContext oblaRoContext)
        : base(contextualMenuModelFactory, dropListenerFactory, undoServiceFactory, clipboard, navigationService,
               dispatcher, commandManager, oblaRoContext)
    {
        Settings = settings ?? new CanvasSettings();

        _keyHookService = keyHookService;
        _rendererFactory = rendererFactory;
        _timelineModelFactory = timelineModelFactory;
        _tuningModelFactory = tuningModelFactory;
        MediaContext = mediaContext;

        // The operation's display name includes this instance's ToString text, so operations from
        // different canvas contexts can be told apart in the work list.
        ShowContentOp = new WorkOperation($"Show drawing content ({this})", workList);

        // Starting size has a fixed height of 792 units and a width of 792 times the default
        // aspect ratio; for a 16:9 ratio of about 1.778 that is roughly 1408 by 792.
        Size = new(Constants.CanvasAspectDefault.Ratio * 792, 792);
    }

    public ICanvasRenderer CreateRenderer(ICanvasList owner)
    {
        return _rendererFactory(owner);
    }

    public ITimelineViewModel? CreateTimelineModel() => _timelineModelFactory?.Invoke();

    public ITuningViewModel? CreateTuningModel() => _tuningModelFactory?.Invoke();

    public void RegisterViewModel(ICanvasViewModel viewModel)
    {
        // The hooks run only when TryAdd returns true, so event subscriptions stay paired with
        // list membership.
        if (ViewModelsInternal.TryAdd(viewModel))
        {
            OnViewModelRegistered(viewModel);
        }
    }

    public void UnregisterViewModel(ICanvasViewModel viewModel)
    {
        if (ViewModelsInternal.Remove(viewModel))
        {
            OnViewModelUnregistered(viewModel);
        }
    }

    /// <summary>
    /// Writes the aspect into the app-wide presentation settings rather than into this instance,
    /// then raises a change notification for Aspect.
    /// </summary>
    public void SetAspect(Aspect aspect)
    {
        OblaRoContext.AppSettings.PresentationSettings.Aspect = aspect;
        OnPropertyChanged(nameof(Aspect));
    }

    /// <summary>
    /// Takes the largest aspect among shown items. With no shown item, or only empty aspects, it
    /// falls back to the first item's aspect whether or not that item is shown. With no items at
    /// all it returns 16:9.
    /// </summary>
    protected virtual Aspect GetPreferredAspect(IReadOnlyArray<ICanvasViewModel> items)
    {
        // Find the largest aspect among shown view models.
        var output = items
                     .Where(i => i.IsShown)
                     .Select(i => i.AvailableResolution.Aspect)
                     .DefaultIfEmpty(Aspect.Empty)
                     .Max();

        if (!output.IsEmpty)
        {
            return output;
        }

        var firstAvailableResolution = items.FirstOrDefault();

        // If we found nothing, return a default 16x9.
        if (firstAvailableResolution is not null)
            return firstAvailableResolution.AvailableResolution.Aspect;
        return Aspect.Ratio16x9;
    }

    /// <summary>
    /// Returns false only for an empty list; otherwise it always produces a resolution, because the
    /// empty-size guard throws rather than returning false.
    /// </summary>
    protected virtual bool TryGetPreferredResolution(IReadOnlyArray<ICanvasViewModel> items, out SizeI resolution)
    {
        if (!items.Any())
        {
            resolution = default;
            return false;
        }

        var desiredAspect = GetPreferredAspect(items);
        // The running size starts as a box one unit high with the preferred aspect's ratio as its
        // width.
        var size = new Size(desiredAspect.Ratio, 1);

        // Find the highest resolution among registered devices.
        // We should base our resolution on the highest search result.
        var maxHighestDpi = new Vector(1);

        // Each item with a non-empty available resolution is passed to FitWithinBounds in list
        // order, except presentation display items under 128 pixels high.
        foreach (var item in items)
        {
            var available = new Extent(item.AvailableResolution);
            if (available.IsEmpty)
                continue;

            // Ignore previews.
            if (item is IPresentationDisplayViewModelBase && available.Height < 128)
                continue;

            // Pick the larger of the available resolutions.
            size = new Extent(size).FitWithinBounds(available).Size;
            // Holds the DPI scale of the last item that passed the filters. It is 1 when that item
            // is not a presentation view model or has no display.
            maxHighestDpi = (item as IPresentationViewModel)?.ShownOn?.DpiScale ?? new Vector(1);
        }

        var resolutionScale = ResolutionScale;

        // We need to compensate for smaller monitors that are getting boosted.
        const float SmallDenominator = 0.1f;

        // If both the DPI's vertical scale and the resolution scale are below 0.1, the scale is
        // raised to 0.1. For example, a DPI Y of 0.05 with a scale of 0.08 becomes 0.1.
        if (Math.Max(maxHighestDpi.Y, resolutionScale) < SmallDenominator)
            resolutionScale = SmallDenominator;

        size *= resolutionScale;

        Guard.IsFalse(size.IsEmpty, "size is empty");

        // The scaled size is only a request; the media context maps it onto a supported
        // resolution.
        resolution = GetNearestResolution(size);
        return true;
    }

    /// <summary>
    /// The height is passed as an integer, and the resolution-change threshold and vertical limits
    /// come from the app's presentation settings.
    /// </summary>
    protected virtual SizeI GetNearestResolution(Size pixelSize)
    {
        return MediaContext.GetNearestResolution(
                pixelSize.Height.ToInt32(),
                pixelSize.Aspect,
                AppSettings.PresentationSettings.ResolutionChangeThreshold,
                AppSettings.PresentationSettings.MinVerticalResolution,
                AppSettings.PresentationSettings.MaxVerticalResolution,
                int.MaxValue);
    }

    /// <summary>
    /// Subscribes to both change events so that any later change recomputes the canvas; the
    /// unregister path removes the same handlers.
    /// </summary>
    protected virtual void OnViewModelRegistered(ICanvasViewModel viewModel)
    {
        viewModel.AvailableResolutionChanged += HandleAvailableResolutionChanged;
        viewModel.VisibleChanged += HandleVisibleChanged;

        // The recomputation runs in the background, and any fault is routed to HandleFaulted under
        // the background-operation log aspect instead of reaching the caller.
        TaskHelper.InvokeOnThreadPool(UpdateSize).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    protected virtual void OnViewModelUnregistered(ICanvasViewModel viewModel)
    {
        viewModel.AvailableResolutionChanged -= HandleAvailableResolutionChanged;
        viewModel.VisibleChanged -= HandleVisibleChanged;

        TaskHelper.InvokeOnThreadPool(UpdateSize).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    /// <summary>
    /// Runs on thread-pool threads, so several calls can overlap when registrations and events
    /// arrive together.
    /// </summary>
    protected void UpdateSize()
    {
        var receivers = ViewModelsInternal.ReadOnly;

        // With no registered items the size returns to the default-aspect 792-high box, while
        // Resolution keeps its previous value.
        if (!TryGetPreferredResolution(receivers, out var desiredResolution))
        {
            // If we couldn't determine a resolution, leave the current resolution and set a default size.
            Size = new Size(792 * Constants.CanvasAspectDefault.Ratio, 792);
            return;
        }

        // Size and Resolution are assigned within one scope from BeginNotifySuspensionScopeLocked,
        // which is disposed when the block ends.
        using (BeginNotifySuspensionScopeLocked())
        {
            var resolutionRatio = desiredResolution.Aspect.Ratio;

            // The logical height stays at 792 and only the width follows the chosen resolution's
            // aspect; a 4:3 resolution gives 1056 by 792.
            Size = new Size(792 * resolutionRatio, 792);

            Resolution = desiredResolution;
        }
    }

    private void HandleAvailableResolutionChanged(object? sender, EventArgs e) => TaskHelper.InvokeOnThreadPool(UpdateSize).HandleFaulted(LogAspect.Tasks_BackgroundOperation);

    private void HandleVisibleChanged(object? sender, EventArgs e) => TaskHelper.InvokeOnThreadPool(UpdateSize).HandleFaulted(LogAspect.Tasks_BackgroundOperation);

    /// <summary>
    /// These bounds clamp the Resolution setter and are separate from the app settings limits
    /// passed to the media context.
    /// </summary>
    protected virtual float MinVerticalResolution => 360;

    protected virtual float MaxVerticalResolution => 1440;

    /// <summary>
    /// Lazily filtered, so each enumeration reflects the current list and the flags as they are at
    /// that moment.
    /// </summary>
    public IEnumerable<ICanvasViewModel> VisibleViewModels => ViewModelsInternal.ReadOnly.Where(p => p.IsViewReady && p.IsVisible);

    public IReadOnlyObservableList<ICanvasViewModel> ViewModels => ViewModelsInternal;

    /// <summary>
    /// Gets the media context.
    /// </summary>
    public IMediaContext MediaContext { get; }

    /// <summary>
    /// Gets an operation that represents the process of showing drawing content
    /// </summary>
    public WorkOperation ShowContentOp { get; }

    /// <summary>
    /// Gets the <see cref="ISystemInfo">system info</see> instance.
    /// </summary>
    public ISystemInfo SystemInfo => OblaRoContext.SystemInfo;

    /// <summary>
    /// Only UpdateSize sets this. The setter clamps the height into the Min/MaxVerticalResolution
    /// range before storing the value.
    /// </summary>
    public SizeI Resolution
    {
        get => _resolution;
        private set
        {
            var minResolution = MinVerticalResolution;
            var maxResolution = MaxVerticalResolution;
            // Multiplies the whole size by the clamp ratio. A height of 320 gives a factor of
            // 360/320 = 1.125, and a height of 2160 gives 1440/2160 ≈ 0.667, so the aspect is
            // kept.
            if (value.Height < minResolution)
            {
                value *= minResolution / value.Height;
            }
            else if (value.Height > maxResolution)
            {
                value *= maxResolution / value.Height;
            }
            // Nothing is raised when the clamped value equals the stored one.
            if (!Notifier.SetProperty(ref _resolution, value, out var previous))
                return;
            var args = new ValueChangeEventArgs<SizeI>(value, previous);
            // Both events receive the same arguments and are raised after the field already holds
            // the new value.
            Notifier.RaiseEvent(ResolutionChanging, args);
            Notifier.RaiseEvent(ResolutionChanged, args);
            OnPropertyChanged(nameof(Resolution));
        }
    }

    /// <summary>
    /// Logical canvas size, with a height of 792 units in every assignment in this class; change
    /// events follow the same order as Resolution.
    /// </summary>
    public Size Size
    {
        get => _size;
        private set
        {
            if (!Notifier.SetProperty(ref _size, value, out var previous))
                return;
            var args = new ValueChangeEventArgs<Size>(value, previous);
            Notifier.RaiseEvent(SizeChanging, args);
            Notifier.RaiseEvent(SizeChanged, args);
            OnPropertyChanged(nameof(Size));
        }
    }

    /// <summary>
    /// Multiplies the fitted size before the nearest resolution is looked up; derived classes can
    /// override it.
    /// </summary>
    public virtual float ResolutionScale => 1;

    public ICanvasSettings Settings { get; }

    public IMediaProvider MediaProvider => MediaContext.MediaProvider;
}
