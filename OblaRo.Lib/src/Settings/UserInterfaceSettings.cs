/*
 * Holds the application's user-interface preferences: workspaces and the active one, custom
 * hotkeys, UI scale, main window bounds and full-screen state, pane locking, hardware
 * acceleration, and toolbar and keyboard flags. The constructor applies SetDefaults, which
 * rebuilds the six built-in workspaces from resource strings and resets most other values. CopyTo
 * copies the lists before resolving ActiveWorkspace against the destination's own workspaces.
 * IsEquivalent compares only the scale, keyboard navigation and hardware acceleration values.
 * UIScale also notifies its derived inverse, and the hardware acceleration flag raises
 * HardwareAccelerationChanged.
 */
using System;
using System.Linq;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.Collections;
using OblaRo.Extensions;


namespace OblaRo.Settings;


public class UserInterfaceSettings : Settings<UserInterfaceSettings>
{
  public UserInterfaceSettings() : base()
  {
    // SetDefaults is sealed, so this call always runs the body below. It replaces the 1.0 field
    // initializer of the scale with Constants.UIScaleDefault.
    SetDefaults();
  }


  public override sealed void SetDefaults()
  {
    // Workspaces
    // ---------------------------------------------------------------
    var workspaces = ReadOnlyArray.AsReadOnlyArray<Workspace>(new Workspace[]
    {
      new Workspace(Properties.Resources.Workspace_Filename_AddMedia, Properties.Resources.Workspace_AddMedia),
      new Workspace(Properties.Resources.Workspace_Filename_AnnotatePresent, Properties.Resources.Workspace_AnnotatePresent),
      new Workspace(Properties.Resources.Workspace_Filename_BuildNotebooks, Properties.Resources.Workspace_BuildNotebooks),
      new Workspace(Properties.Resources.Workspace_Filename_CreateEditDesignations, Properties.Resources.Workspace_CreateEditDesignations),
      new Workspace(Properties.Resources.Workspace_Filename_LinkDocsToVideo, Properties.Resources.Workspace_LinkDocsToVideo),
      new Workspace(Properties.Resources.Workspace_Filename_PresentDesignations, Properties.Resources.Workspace_PresentDesignations)
    });

    // The active workspace is the second built-in entry, the one built from the
    // annotate-and-present resources. It is taken from the same array that fills Workspaces on the
    // next line.
    ActiveWorkspace = workspaces[1];
    Workspaces.SetItems(workspaces.ToReadOnly());

    // Hotkeys
    // ---------------------------------------------------------------
    CustomHotkeys.Clear();


    // Zoom levels
    // ---------------------------------------------------------------
    UIScale                         = Constants.UIScaleDefault;
    // Assigning through the property raises HardwareAccelerationChanged only if the value changes;
    // during construction no handler can be attached yet.
    IsHardwareAccelerationDisabled  = false;


    // Window scaling
    // ---------------------------------------------------------------
    MainViewBounds = default;


    // Hardware acceleration
    // ---------------------------------------------------------------
    ResetUIHardwareAccelerationOnAppFocus = false;


    // Toolbars
    // ---------------------------------------------------------------
    IsWorkspaceToolbarVisible = true;

    // Keyboard
    // ---------------------------------------------------------------
    IsFullKeyboardNavigationEnabled = false;
  }


  public override bool IsEquivalent(object other, Tolerance tolerance)
  {
    // Only three values decide equivalence. Workspaces, hotkeys, bounds, full-screen state, pane
    // locking and the remaining flags are ignored. The tolerance is not passed on; UIScale is
    // compared with the one-argument IsEquivalent.
    if (other is not UserInterfaceSettings ui) return false;

    if (!ui.UIScale.IsEquivalent(UIScale)) return false;
    if (ui.IsFullKeyboardNavigationEnabled != IsFullKeyboardNavigationEnabled) return false;
    if (ui.IsHardwareAccelerationDisabled != IsHardwareAccelerationDisabled) return false;

    return true;
  }


  public override void CopyTo(UserInterfaceSettings destination, bool deepCopy = false)
  {
    // With deepCopy, each workspace and hotkey is cloned deeply; otherwise the destination's lists
    // are filled from this object's read-only views.
    destination.Workspaces.SetItems(deepCopy ? Workspaces.SelectClonesToReadOnly(deepCopy: true) : Workspaces.ReadOnly);
    destination.CustomHotkeys.SetItems(deepCopy ? CustomHotkeys.SelectClonesToReadOnly(deepCopy: true) : CustomHotkeys.ReadOnly);
    destination.LockPanes                           = LockPanes;
    destination.UIScale                             = UIScale;
    destination.IsHardwareAccelerationDisabled      = IsHardwareAccelerationDisabled;
    // This must come after the Workspaces copy. The active workspace is looked up among the
    // destination's workspaces by equivalence, so it points at an item in that list. Only when
    // none matches is it cloned (for a deep copy) or shared as is.
    destination.ActiveWorkspace                     = destination.Workspaces.FirstOrDefault(w => w.IsEquivalent(ActiveWorkspace)) ?? (deepCopy ? ActiveWorkspace?.Clone(deepCopy: true) : ActiveWorkspace);
    destination.MainViewBounds                      = MainViewBounds;
    destination.IsMainViewFullScreen                = IsMainViewFullScreen;
    destination.ResetUIHardwareAccelerationOnAppFocus  = ResetUIHardwareAccelerationOnAppFocus;
    destination.IsWorkspaceToolbarVisible              = IsWorkspaceToolbarVisible;
    destination.IsFullKeyboardNavigationEnabled        = IsFullKeyboardNavigationEnabled;
  }


  /////////////////////////////////////////////////////////////////
  //
  // Zoom Levels
  //
  private float _uiScale = 1.0f;  // UI scale factor


  /////////////////////////////////////////////////////////////////
  //
  // Window Scaling
  //

  // MainView screen bounds
  private Extent? _mainViewBounds;
  public Extent? MainViewBounds
  {
    get { return _mainViewBounds; }
    set { Notifier.SetProperty(ref _mainViewBounds, value); }
  }

  // MainView full screen state
  private bool _isMainViewFullScreen;
  public bool IsMainViewFullScreen
  {
    get { return _isMainViewFullScreen; }
    set { Notifier.SetProperty(ref _isMainViewFullScreen, value); }
  }


  /////////////////////////////////////////////////////////////////
  //
  // Global UI Controls
  //

  // Lock Panes setting
  private bool _lockPanes;
  public bool LockPanes
  {
    get { return _lockPanes; }
    set { Notifier.SetProperty(ref _lockPanes, value); }
  }


  /////////////////////////////////////////////////////////////////
  //
  // Zoom Levels
  //

  // Workspaces
  public ObservableList<Workspace> Workspaces { get; } = [];

  // Active workspace
  public Workspace? ActiveWorkspace { get; set; }


  // UI zoom level
  public float UIScale
  {
    get { return _uiScale; }
    set
    {
      // On a real change, UIScaleInverse is notified before UIScale because it is computed from it
      // and has no field. For example, a scale of 1.25 gives an inverse of 0.8, while a scale
      // equivalent to zero gives 1.0 instead of an infinite float.
      if (Notifier.SetProperty(ref _uiScale, value, out _))
      {
        OnPropertyChanged(nameof(UIScaleInverse));
        OnPropertyChanged(nameof(UIScale));
      }
    }
  }

  // The UI's inverse scale factor
  public float UIScaleInverse => UIScale.IsEquivalent(0f) ? 1.0f : (1.0f / UIScale);


  /////////////////////////////////////////////////////////////////
  //
  // Hardware Acceleration
  //

  // Hardcode enabled vs disabled hardware acceleration
  private bool _isHardwareAccelerationDisabled;
  public bool IsHardwareAccelerationDisabled
  {
    get { return _isHardwareAccelerationDisabled; }
    set
    {
      if (Notifier.SetProperty(ref _isHardwareAccelerationDisabled, value, out _))
      {
        // Event listeners run before the property-change notice, and neither fires when the
        // assigned value equals the stored one.
        HardwareAccelerationChanged?.Invoke(this, EventArgs.Empty);
        OnPropertyChanged(nameof(IsHardwareAccelerationDisabled));
      }
    }
  }

  // A flag indicating whether to reset the hardware acceleration (on or off) whenever the
  // app (optionally reduced floating window) regains focus
  private bool _resetUIHardwareAccelerationOnAppFocus;
  public bool ResetUIHardwareAccelerationOnAppFocus
  {
    get { return _resetUIHardwareAccelerationOnAppFocus; }
    set { Notifier.SetProperty(ref _resetUIHardwareAccelerationOnAppFocus, value); }
  }

  // UI hardware acceleration change event handler
  public event EventHandler? HardwareAccelerationChanged;

  // A flag indicating whether the toolbar should be shown in the workspace bar
  private bool _isWorkspaceToolbarVisible;
  public bool IsWorkspaceToolbarVisible
  {
    get { return _isWorkspaceToolbarVisible; }
    set { Notifier.SetProperty(ref _isWorkspaceToolbarVisible, value); }
  }


  /////////////////////////////////////////////////////////////////
  //
  // Keyboard
  //

  // A flag indicating whether to allow full keyboard navigation of commands
  private bool _isFullKeyboardNavigationEnabled;
  public bool IsFullKeyboardNavigationEnabled
  {
    get { return _isFullKeyboardNavigationEnabled; }
    set
    {
      // The property-change notice is raised only when SetProperty reports that the stored value
      // changed.
      if (Notifier.SetProperty(ref _isFullKeyboardNavigationEnabled, value, out _))
        OnPropertyChanged(nameof(IsFullKeyboardNavigationEnabled));
    }
  }


  // Custom hotkeys
  public ObservableList<CommandHotkey> CustomHotkeys { get; } = [];
}
