/*
 * Describes the canvas a view model draws on: its size in two forms, a SizeI resolution and a
 * Size, a resolution scale, settings and media services. It also provides factories for renderers,
 * timeline and tuning models, and a registry of canvas view models. Each of the two measures has a
 * Changing and a Changed event carrying ValueChangeEventArgs.
 */
using System;
using System.Collections.Generic;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Media;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using OblaRo.Media;

namespace OblaRo.Services
{
    public interface ICanvasContext : IViewModelContext
    {
        event EventHandler<ValueChangeEventArgs<SizeI>>? ResolutionChanging;
        event EventHandler<ValueChangeEventArgs<SizeI>>? ResolutionChanged;
        event EventHandler<ValueChangeEventArgs<Size>>? SizeChanging;
        event EventHandler<ValueChangeEventArgs<Size>>? SizeChanged;

        /// <summary>
        /// The renderer is created for a given ICanvasList, which ICanvasRenderer exposes again as
        /// its owner.
        /// </summary>
        ICanvasRenderer CreateRenderer(ICanvasList owner);
        ITimelineViewModel CreateTimelineModel();
        ITuningViewModel CreateTuningModel();
        /// <summary>
        /// Registration feeds ViewModels, an observable read-only list; VisibleViewModels is only
        /// an IEnumerable.
        /// </summary>
        void RegisterViewModel(ICanvasViewModel viewModel);
        void UnregisterViewModel(ICanvasViewModel viewModel);

        IEnumerable<ICanvasViewModel> VisibleViewModels { get; }
        IReadOnlyObservableList<ICanvasViewModel> ViewModels { get; }

        Size Size { get; }
        SizeI Resolution { get; }
        IMediaContext MediaContext { get; }
        IMediaProvider MediaProvider { get; }
        Threading.WorkOperation ShowContentOp { get; }
        float ResolutionScale { get; }
        ICanvasSettings Settings { get; }
        ISystemInfo SystemInfo { get; }
    }
}
