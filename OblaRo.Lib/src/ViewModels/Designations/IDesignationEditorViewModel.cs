/*
 * Editor contract that joins a canvas, screen transformation and docking, and manages links, link
 * tuning, saving of text, zoom and tune position, scene navigation and a page-line edit session.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

public interface IDesignationEditorViewModel :
    ICanvasViewModel,
    ICanTransformToScreen,
    IDockableViewModel
{
    Task ClearContent();

    Task<Link> AddLink();

    Task PlayTunePosition();

    void SetLinkTuningActive();

    Task SaveText();

    Task SaveZoom();

    /// <summary>
    /// The result is a nullable bool, so it has three outcomes: true, false or null.
    /// </summary>
    Task<bool?> SaveTunePosition();

    Task<bool> SelectPreviousScene();

    Task<bool> SelectNextScene();

    /// <summary>
    /// Page-line editing is a session: BeginEditingPageLine starts it, EndEditingPageLine (async)
    /// or CancelEditingPageLine ends it, and IsEditingPageLine reports it.
    /// </summary>
    void BeginEditingPageLine();

    Task EndEditingPageLine();

    void CancelEditingPageLine();

    /// <summary>
    /// The new modifier hides an inherited SelectedLink and retypes it as a nullable
    /// ILinkViewModel.
    /// </summary>
    new ILinkViewModel? SelectedLink { get; set; }

    ObservableList<ILinkViewModel> Links { get; }

    ITuningViewModel TuningModel { get; }

    bool IsEditingPageLine { get; }

    DesignationRecordSet ActiveRecordSet { get; }

    Link? LastAddLink { get; set; }

    bool IsPlayingPreview { get; }

    #region Backing Properties

    /// <summary>
    /// VideoZoom and VideoCenterX/Y are plain floats kept as backing properties.
    /// </summary>
    float VideoZoom { get; set; }

    float VideoCenterX { get; set; }

    float VideoCenterY { get; set; }

    #endregion
}
