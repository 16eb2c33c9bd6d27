/*
 * Declares the contract for the presentation screen. It has a three-value PresentationMode enum
 * and an interface that extends the canvas and view-model contexts. The interface adds display
 * management, starting and stopping a presentation, publish checks, a record history with a
 * settable index, and visibility flags for the status bar and toolbar.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Presentation;
using OblaRo.Drawing;

namespace OblaRo.Services;

public enum PresentationMode
{
    NotPresenting,
    OffAir,
    OnAir
}

public interface IPresentationContext : ICanvasContext, IViewModelContext
{       
    /// <summary>
    /// Carries CollectionChangeEventArgs over display view models, so subscribers can follow
    /// changes to the Displays array.
    /// </summary>
    event System.EventHandler<CollectionChangeEventArgs<IPresentationDisplayViewModelBase>> DisplaysChanged;

    void AddFloatingDisplay();
    void ClearDrawingSelection();
    Task ClearAll();
    /// <summary>
    /// onAirRequested defaults to false, so a plain call does not ask to go on air.
    /// </summary>
    Task StartPresenting(bool onAirRequested = false);
    Task StopPresenting();
    void SaveRecentDisplays();

    Task<IReadOnlyArray<Notebook>> AddToTargetNotebook(IReadOnlyArray<IMediaRecord> records);
    Task<bool> CanPublish(IReadOnlyList<IMediaRecord> records);
    Task<bool> CanPublish(IReadOnlyList<MediaRecordSet> media);

    bool IsStatusVisible { get; set; }
    bool IsToolbarVisible { get; set; }

    /// <summary>
    /// These three flags sit beside Mode; the interface leaves it to implementers how they map onto
    /// the three PresentationMode values.
    /// </summary>
    bool IsPresenting { get; }
    bool IsPresentingOnAir { get; }
    bool IsPresentingOffAir { get; }

    PresentationSettings Settings { get; }
    PresentationMode Mode { get; }
    IViewerViewModel Viewer { get; }
    IDesignationDashboardViewModel Dashboard { get; }
    IReadOnlyArray<IPresentationDisplayViewModelBase> Displays { get; }
    ICanvasList ViewerContent { get; }
    ICanvasList PresentationContent { get; }
    IReadOnlyObservableList<IMediaRecord> History { get; }
    int HistoryIndex { get; set; }

    public IUndoService UndoService { get; }
    public string PublishCaption { get; }
}
