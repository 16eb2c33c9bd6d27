/*
 * Base contract for view models. It extends the MvvmCross view model with observation, equivalence
 * and undo, tracks view attachment, activation, visibility, enablement and input focus, and
 * exposes app services.
 */
using MvvmCross.ViewModels;
using OblaRo.Commands;
using OblaRo.Devices;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.ViewModels;

public interface IViewModel :
    IObservableObject,
    IEquivalence,
    IMvxViewModel,
    ICanUndo
{
    event EventHandler? VisibleChanged;

    event EventHandler? EnabledChanged;

    event EventHandler? Activated;

    /// <summary>
    /// ViewAttached and ViewDetached take the platform view as a plain object.
    /// </summary>
    void ViewAttached(object view);

    void ViewDetached(object view);

    void ViewActivated();

    #region Properties

    bool IsVisible { get; set; }

    bool IsEnabled { get; set; }

    /// <summary>
    /// IsShown, IsViewReady and IsViewAttached are read-only and separate from the settable
    /// IsVisible.
    /// </summary>
    bool IsShown { get; }

    bool IsViewReady { get; }

    bool IsViewAttached { get; }

    bool IsAppShuttingDown { get; }

    /// <summary>
    /// Nullable, so it holds no platform view when none is attached.
    /// </summary>
    object? PlatformView { get; }

    string DisplayName { get; }

    bool HasInputFocus { get; set; }

    bool IsInputFocusable { get; }

    IAppSettings AppSettings { get; }

    ICommands Commands { get; }

    INavigationService NavigationService { get; }

    IUndoService UndoService { get; }

    IDragDropListener DragDropListener { get; }

    IContextualMenuViewModel ContextualMenuModel { get; }

    IViewModelContext ViewModelContext { get; }

    #endregion
}
