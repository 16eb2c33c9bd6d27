/*
 * Serves as the shared context for canvas view models. It hands out renderers and timeline and
 * tuning models through injected factories, and it keeps a list of registered canvas view models
 * from which it derives a canvas Size and a pixel Resolution. Registering or unregistering a view
 * model hooks or unhooks that model's AvailableResolutionChanged and VisibleChanged events. Each
 * of those events, and each registration change, queues UpdateSize on the thread pool. UpdateSize
 * picks a preferred aspect, fits a size against every item's available resolution, asks the media
 * context for the nearest supported resolution, and then sets Size and Resolution together inside
 * a notification suspension scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Properties;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.ViewModels
{
    /// <summary>
    /// The attribute's arguments give a per-dependency instance scope, exposed under
    /// ICanvasViewModelContext.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ICanvasViewModelContext))]
    public class CanvasViewModelContext : ViewModelContext, ICanvasViewModelContext
    {
        /// <summary>
        /// Raised by the Resolution setter after the new value is already stored, immediately
        /// before ResolutionChanged, with the same event args object.
        /// </summary>
        public event EventHandler<ValueChangeEventArgs<SizeI>> ResolutionChanging;
        public event EventHandler<ValueChangeEventArgs<SizeI>> ResolutionChanged;
        public event EventHandler<ValueChangeEventArgs<Size>> SizeChanging;
        public event EventHandler<ValueChangeEventArgs<Size>> SizeChanged;

        /// <summary>
        /// Passes null settings to the protected constructor, which then falls back to a fresh
        /// CanvasSettings; the view-model dispatcher is handed on as a plain IDispatcher.
        /// </summary>
        public CanvasViewModelContext(
            IWorkList workList,
            Func<ITuningViewModel> tuningModelFactory,
            Func<ITimelineViewModel> timelineModelFactory,
            Func<ICanvasList, ICanvasRenderer> canvasRendererFactory,
            Func<IViewModel, IContextualMenuViewModel> contextualMenuModelFactory,
            Func<IDragDropListener> dropListenerFactory,
            Func<IUndoService> undoServiceFactory,
            IViewBoundCollectionFactory collectionFactory,
            Func<IDispatcher, IRenderer> rendererFactory,
            IClipboardService clipboard,
            INavigationService navigationService,
            IMediaContext mediaContext,
            IViewModelThreadDispatcher dispatcher,
            ICommandManager commandManager,
            IOblaRoContext oblaRoContext)
            : this(null,
                workList,
                tuningModelFactory,
                timelineModelFactory,
                canvasRendererFactory,
                contextualMenuModelFactory,
                dropListenerFactory,
                undoServiceFactory,
                collectionFactory,
                rendererFactory,
                clipboard,
                navigationService,
                mediaContext,
                dispatcher,
                commandManager,
                oblaRoContext)
        {
        }

        protected CanvasViewModelContext(
            ICanvasSettings settings,
            IWorkList workList,
            Func<ITuningViewModel> tuningModelFactory,
            Func<ITimelineViewModel> timelineModelFactory,
            Func<ICanvasList, ICanvasRenderer> canvasRendererFactory,
            Func<IViewModel, IContextualMenuViewModel> contextualMenuModelFactory,
            Func<IDragDropListener> dropListenerFactory,
            Func<IUndoService> undoServiceFactory,
            IViewBoundCollectionFactory collectionFactory,
            Func<IDispatcher, IRenderer> rendererFactory,
            IClipboardService clipboard,
            INavigationService navigationService,
            IMediaContext mediaContext,
            IDispatcher dispatcher,
            ICommandManager commandManager,
            IOblaRoContext oblaRoContext
            )
            : base(contextualMenuModelFactory,
                dropListenerFactory,
                undoServiceFactory,
                collectionFactory,
                clipboard,
                navigationService,
                dispatcher,
                commandManager,
                oblaRoContext)
        {
            // Derived types can supply their own ICanvasSettings; GetNearestResolution reads its
            // thresholds and limits from here.
            Settings = settings ?? new CanvasSettings();
            _canvasRendererFactory = canvasRendererFactory;
            _timelineModelFactory = timelineModelFactory;
            _tuningModelFactory = tuningModelFactory;
            _rendererFactory = rendererFactory;
            MediaContext = mediaContext;
            // The operation name embeds this instance's ToString so the work item can be told
            // apart from those of other contexts.
            ShowContentOp = new WorkOperation($"Show drawing content ({this})", workList);
            // The starting Size is the default aspect ratio times the default height; Resolution
            // stays default until UpdateSize succeeds.
            Size = new Size(Constants.CanvasAspectDefault.Ratio * Constants.CanvasHeightDefault, Constants.CanvasHeightDefault);
        }

        public ICanvasRenderer CreateRenderer(ICanvasList owner)
            => _canvasRendererFactory(owner);

        public IRenderer CreateRenderer() => _rendererFactory(Dispatcher);

        /// <summary>
        /// Returns null when no timeline factory was injected, instead of throwing.
        /// </summary>
        public ITimelineViewModel CreateTimelineModel() => _timelineModelFactory?.Invoke();

        public ITuningViewModel CreateTuningModel() => _tuningModelFactory?.Invoke();

        public void RegisterViewModel(ICanvasViewModel viewModel)
        {
            // Hooks events only when the item was actually added, so a repeated registration does
            // not subscribe twice.
            if (ViewModelsInternal.TryAdd(viewModel))
                OnViewModelRegistered(viewModel);
        }

        public void UnregisterViewModel(ICanvasViewModel viewModel)
        {
            // Unhooks only when the item was present, which keeps subscriptions balanced with
            // RegisterViewModel.
            if (ViewModelsInternal.Remove(viewModel))
                OnViewModelUnregistered(viewModel);
        }

        /// <summary>
        /// Takes the largest aspect among shown items, using Aspect's own ordering; DefaultIfEmpty
        /// keeps Max from throwing when nothing is shown. When the result is empty, it falls back
        /// to the first item's aspect whether or not that item is shown, and to 16x9 when the list
        /// is empty.
        /// </summary>
        protected virtual Aspect GetPreferredAspect(IReadOnlyArray<ICanvasViewModel> items)
        {
            var pref = items.Where(i => i.IsShown)
                .Select(i => i.AvailableResolution.Aspect)
                .DefaultIfEmpty(Aspect.Empty)
                .Max();

            if (!pref.IsEmpty)
                return pref;

            var first = items.FirstOrDefault();
            if (first == null)
                return Aspect.Ratio16x9;

            return first.AvailableResolution.Aspect;
        }

        /// <summary>
        /// Returns false only for an empty list. It starts from a size of the preferred aspect with
        /// height 1, then re-fits that running size against each qualifying item in list order. The
        /// DPI scale that is kept comes from the last qualifying item: its display's DpiScale when
        /// it is a presentation view model shown on a display, otherwise 1.
        /// </summary>
        protected virtual bool TryGetPreferredResolution(IReadOnlyArray<ICanvasViewModel> items,
            out SizeI resolution)
        {
            resolution = default;
            if (items.Count == 0)
                return false;

            var aspect = GetPreferredAspect(items);
            var size = new Size(aspect.Ratio, 1f);
            var screenDpiScale = new Vector(1f);

            foreach (var p in items)
            {
                var pres = new Extent(p.AvailableResolution);
                if (pres.IsEmpty)
                    continue;


                // don't expand size to match small display
                if (p is IPresentationDisplayViewModelBase && pres.Height < 128)
                    continue;

                // Each fit uses the size from the previous iteration, so the final size depends on
                // every qualifying item rather than only the last one.
                size = new Extent(size).FitWithinBounds(pres, true).Size;
                screenDpiScale = ((p as IPresentationViewModel)?.ShownOn?.DpiScale)
                                 ?? new Vector(1f);
            }

            // Only the Y component of the DPI scale takes part, and only in this check; it never
            // multiplies the size itself.
            var scale = ResolutionScale;
            float dpiScaleDiv = 10;
            var dpiScale = 1f / dpiScaleDiv;
            // The threshold is 1/10. For example, a ResolutionScale of 0.05 with a DPI Y of 0.08
            // lifts the scale to 0.1, but a DPI Y of 1 leaves 0.05 unchanged. With the default
            // ResolutionScale of 1, the branch is never taken.
            if (Math.Max(screenDpiScale.Y, scale) < dpiScale)
            {
                scale = dpiScale;
            }

            size *= scale;
            Guard.IsFalse(size.IsEmpty, "size is empty");
            resolution = GetNearestResolution(size);
            return true;
        }

        /// <summary>
        /// Sends the height as an int together with the aspect, the change threshold, the vertical
        /// limits and the pixel-count cap from Settings; the Resolution setter then applies its own
        /// 360–1440 clamp on top.
        /// </summary>
        protected virtual SizeI GetNearestResolution(Size pixelSize)
            => MediaContext.GetNearestResolution(
                pixelSize.Height.ToInt32(),
                pixelSize.Aspect,
                Settings.ResolutionChangeThreshold,
                Settings.MinVerticalResolution,
                Settings.MaxVerticalResolution,
                Settings.MediaMaxPixelCount);

        /// <summary>
        /// Subscribes first and then queues a recalculation on the thread pool; faults are only
        /// logged, so a failed update leaves Size and Resolution as they were.
        /// </summary>
        protected virtual void OnViewModelRegistered(ICanvasViewModel viewModel)
        {
            viewModel.AvailableResolutionChanged += HandleAvailableResolutionChanged;
            viewModel.VisibleChanged += HandleVisibleChanged;
            TaskHelper.InvokeOnThreadPool(UpdateSize).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        protected virtual void OnViewModelUnregistered(ICanvasViewModel viewModel)
        {
            viewModel.AvailableResolutionChanged -= HandleAvailableResolutionChanged;
            viewModel.VisibleChanged -= HandleVisibleChanged;
            TaskHelper.InvokeOnThreadPool(UpdateSize).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        /// <summary>
        /// Runs on the thread pool and receives every registered item, hidden ones included; only
        /// the aspect choice filters by IsShown. With no items, only Size is reset to the default
        /// and Resolution keeps its last value. Otherwise Size has a fixed height of 792 and a
        /// width that follows the resolution's aspect, e.g. 1920x1080 gives 1408x792.
        /// </summary>
        protected void UpdateSize()
        {
            var visibleItems = ViewModelsInternal.ReadOnly;

            if (!TryGetPreferredResolution(visibleItems, out var resolution))
            {
                Size = new Size(Constants.CanvasHeightDefault * Constants.CanvasAspectDefault.Ratio, Constants.CanvasHeightDefault);
                return;
            }

            // Both properties are updated inside one suspension scope, so their change
            // notifications are grouped rather than interleaved with other updates.
            using (BeginNotifySuspensionScopeLocked())
            {
                var ratio = resolution.Aspect.Ratio;
                Size = new Size(792f * ratio, 792f);
                Resolution = resolution;
            }
        }

        private void HandleAvailableResolutionChanged(object sender, EventArgs e)
        {
            TaskHelper.InvokeOnThreadPool(UpdateSize).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        private void HandleVisibleChanged(object sender, EventArgs e)
        {
            TaskHelper.InvokeOnThreadPool(UpdateSize).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        /// <summary>
        /// Together with MaxVerticalResolution, this bounds the height that the Resolution setter
        /// accepts; derived types may override both.
        /// </summary>
        protected virtual float MinVerticalResolution => 360f;
        protected virtual float MaxVerticalResolution => 1440f;

        /// <summary>
        /// Filters on IsViewReady and IsVisible, which differs from the IsShown test used when
        /// choosing the aspect.
        /// </summary>
        public IEnumerable<ICanvasViewModel> VisibleViewModels
            => ViewModelsInternal.ReadOnly.Where(p => p.IsViewReady && p.IsVisible);

        public IReadOnlyObservableList<ICanvasViewModel> ViewModels => ViewModelsInternal;

        public IMediaContext MediaContext { get; }

        public WorkOperation ShowContentOp { get; }

        public ISystemInfo SystemInfo => OblaRoContext.SystemInfo;

        public SizeI Resolution
        {
            get => _resolution;
            private set
            {
                // Out-of-range values are scaled on both axes. For example, 640x240 is multiplied
                // by 1.5 to give 960x360, and 3840x2160 is multiplied by 2/3 to give 2560x1440.
                var min = MinVerticalResolution;
                var max = MaxVerticalResolution;
                if (value.Height < min)
                    value *= min / value.Height;
                else if (value.Height > max)
                    value *= max / value.Height;

                // The comparison uses the clamped value, so a new value that clamps to the current
                // one raises nothing.
                if (!Notifier.SetProperty(ref _resolution, value, out var old))
                    return;

                var changing = new ValueChangeEventArgs<SizeI>(value, old);
                Notifier.RaiseEvent(ResolutionChanging, changing);
                Notifier.RaiseEvent(ResolutionChanged, changing);
                OnPropertyChanged(nameof(Resolution));
            }
        }

        public Size Size
        {
            get => _size;
            private set
            {
                if (!Notifier.SetProperty(ref _size, value, out var old))
                    return;

                var changing = new ValueChangeEventArgs<Size>(value, old);
                Notifier.RaiseEvent(SizeChanging, changing);
                Notifier.RaiseEvent(SizeChanged, changing);
                OnPropertyChanged(nameof(Size));
            }
        }

        /// <summary>
        /// A derived type can override this to shrink or grow the computed resolution; the value
        /// may be raised to 0.1 in TryGetPreferredResolution.
        /// </summary>
        public virtual float ResolutionScale => 1f;

        public ICanvasSettings Settings { get; }

        public IMediaProvider MediaProvider => MediaContext.MediaProvider;

        public IAnnotationSerializer AnnotationSerializer => MediaContext.AnnotationSerializer;

        /// <summary>
        /// Both the public ViewModels view and the internal calculations read from this single
        /// list.
        /// </summary>
        protected ObservableList<ICanvasViewModel> ViewModelsInternal { get; } =
            new ObservableList<ICanvasViewModel>();

        private readonly Func<ICanvasList, ICanvasRenderer> _canvasRendererFactory;
        private readonly Func<ITuningViewModel> _tuningModelFactory;
        private readonly Func<ITimelineViewModel> _timelineModelFactory;
        private readonly Func<IDispatcher, IRenderer> _rendererFactory;
        private Size _size;
        private SizeI _resolution;
    }
}
