/*
 * Shared context for presentation view models, extending the canvas context. It owns the displays,
 * raising an event when they change, and separate viewer and presentation content, canvases and
 * renderers. It also holds a record history with a settable index, presenting state and mode, and
 * an undo service. Its operations start and stop presenting, clear, check publishability and add
 * records to notebooks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using OblaRo.Drawing;
using OblaRo.Graphics;
using OblaRo.Services;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Settings;
using ICanvas = OblaRo.Graphics.ICanvas;

namespace OblaRo.ViewModels.Presentation
{
    public interface IPresentationContext : ICanvasViewModelContext
    {
        /// <summary>
        /// Event arguments carry the collection change for display view models.
        /// </summary>
        event EventHandler<CollectionChangeEventArgs<IPresentationDisplayViewModelBase>> DisplaysChanged;
        void AddFloatingDisplay();
        void ClearDrawingSelection();
        Task ClearAll();
        /// <summary>
        /// onAirRequested defaults to false.
        /// </summary>
        Task StartPresenting(bool onAirRequested = false);
        Task StopPresenting();
        void SaveRecentDisplays();
        Task<IReadOnlyArray<Notebook>> AddToTargetNotebook(IReadOnlyArray<IMediaRecord> records);
        /// <summary>
        /// Overloaded to take either plain media records or MediaRecordSet groups.
        /// </summary>
        Task<bool> CanPublish(IReadOnlyList<IMediaRecord> records);
        Task<bool> CanPublish(IReadOnlyList<MediaRecordSet> media);
        bool IsStatusVisible { get; set; }
        bool IsToolbarVisible { get; set; }
        bool IsPresenting { get; }
        bool IsPresentingOnAir { get; }
        bool IsPresentingOffAir { get; }
        PresentationSettings Settings { get; }
        PresentationMode Mode { get; }
        IViewerViewModel Viewer { get; }
        OblaRo.ViewModels.Designations.IDesignationDashboardViewModel Dashboard { get; }
        IReadOnlyArray<IPresentationDisplayViewModelBase> Displays { get; }
        ICanvasList ViewerContent { get; }
        ICanvasList PresentationContent { get; }
        ICanvas ViewerCanvas { get; }
        ICanvas PresentationCanvas { get; }
        IInteractiveRenderer ViewerRenderer { get; }
        IInteractiveRenderer PresentationRenderer { get; }
        IReadOnlyObservableList<IMediaRecord> History { get; }
        /// <summary>
        /// Settable position within History.
        /// </summary>
        int HistoryIndex { get; set; }
        IUndoService UndoService { get; }
	    string PublishCaption { get; }
    }
}
