namespace OblaRo.Services;

/// <summary>
/// Kinds of user actions the undo history can tell apart, so a later step of the same kind can
/// join the last entry (see <see cref="IUndoService.TryAppendToLastAction(System.Action, System.Action, UserActionType?)"/>).
/// </summary>
public enum UserActionType
{
    AnnotationChangedColor,
    AnnotationChangedOpacity,
    MediaShown,
    MovePaneVertically,
    MoveText,
    PanMedia,
    PanesScrolled,
    PresentationSwitchToOffAir,
    PresentationSwitchToOnAir,
    ScrollPane,
    SelectionIndicatorEdited,
    TimelineZoom
}
