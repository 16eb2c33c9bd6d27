using OblaRo.Commands.Annotations;
using OblaRo.Commands.Playback;
using OblaRo.Commands.Presentation;
using OblaRo.Drawing;

namespace OblaRo.Commands;

//--------------------------------------------------------------------------------------------------------------------------
/// <summary>
///   Contains <see cref="ICommand"/> instances used to control presentation.</para>
/// </summary>

public interface IPresentationCommands
{
    /// <summary>
    ///   Gets the <see cref="ICanvasToolCommandBase"/> that corresponds to the specified <see cref="CanvasTool"/>.</para>
    /// </summary>

    ICommand GetToolCommand(CanvasTool tool);

    /// <summary>
    ///   Gets the <see cref="BlankActivePaneCommand"/>.</para>
    /// </summary>

    IBlankActivePaneCommand BlankActivePane { get; }

    /// <summary>
    ///   Gets the <see cref="BlankPresentationCommand"/>.</para>
    /// </summary>

    IBlankPresentationCommand BlankPresentation { get; }

    /// <summary>
    ///   Gets the <see cref="BlankVideoCommand"/>.</para>
    /// </summary>

    IBlankVideoCommand BlankVideo { get; }

    /// <summary>
    ///   Gets the <see cref="StopPresentingCommand"/>.</para>
    /// </summary>

    IStopPresentingCommand StopPresenting { get; }

    /// <summary>
    ///   Gets the <see cref="OblaRo.Commands.Presentation.OpenFloatingDisplayCommand"/>.</para>
    /// </summary>

    IOpenFloatingDisplayCommand OpenFloatingDisplay { get; }

    /// <summary>
    ///   Gets the <see cref="StartPresentingCommand"/>.</para>
    /// </summary>

    IStartPresentingCommand StartPresenting { get; }

    /// <summary>
    ///   Gets the <see cref="PublishCommand"/>.</para>
    /// </summary>

    IPublishCommand Publish { get; }

    /// <summary>
    ///   Gets the <see cref="PublishAsTextCommand"/>.</para>
    /// </summary>

    IPublishAsTextCommand PublishAsText { get; }

    /// <summary>
    ///   Gets the <see cref="PublishFullCommand"/>.</para>
    /// </summary>

    IPublishFullCommand PublishFull { get; }

    /// <summary>
    ///   Gets the <see cref="ReversePublishCommand"/>.</para>
    /// </summary>

    IReversePublishCommand ReversePublish { get; }

    /// <summary>
    ///   Gets the <see cref="PublishOnAirCommand"/>.</para>
    /// </summary>

    IPublishOnAirCommand PublishOnAir { get; }

    /// <summary>
    ///   Gets the <see cref="AddToTargetNotebookCommand"/>.</para>
    /// </summary>

    IAddToTargetNotebookCommand AddToTargetNotebook { get; }

    /// <summary>
    ///   Gets the <see cref="AddL1MediaToTargetNotebookCommand"/>.</para>
    /// </summary>

    IAddL1MediaToTargetNotebookCommand AddL1MediaToTargetNotebook { get; }

    /// <summary>
    ///   Gets the <see cref="SetTargetNotebookCommand"/>.</para>
    /// </summary>

    ISetTargetNotebookCommand SetTargetNotebook { get; }

    /// <summary>
    ///   Gets the <see cref="ToggleOnAirCommand"/>.</para>
    /// </summary>

    IToggleOnAirCommand ToggleOnAir { get; }

    /// <summary>
    ///   Gets the <see cref="ToggleToolbarCommand"/>.</para>
    /// </summary>

    IToggleToolbarCommand ToggleToolbar { get; }

    /// <summary>
    ///   Gets the <see cref="ToggleStatusCommand"/>.</para>
    /// </summary>

    IToggleStatusCommand ToggleStatus { get; }

    /// <summary>
    ///   Gets the <see cref="ClearViewerCommand"/>.</para>
    /// </summary>

    IClearViewerCommand ClearViewer { get; }

    /// <summary>
    ///   Gets the <see cref="LayoutSplitHorizontalCommand"/>.</para>
    /// </summary>

    ILayoutSplitHorizontalCommand LayoutSplitHorizontal { get; }


    /// <summary>
    ///   Gets the <see cref="LayoutSplitHorizontalWithNextPageCommand"/>.</para>
    /// </summary>

    ILayoutSplitHorizontalWithNextPageCommand LayoutSplitHorizontalWithNextPage { get; }


    /// <summary>
    ///   Gets the <see cref="LayoutSplitVerticalCommand"/>.</para>
    /// </summary>

    ILayoutSplitVerticalCommand LayoutSplitVertical { get; }


    /// <summary>
    ///   Gets the <see cref="LayoutSplitVerticalWithNextPageCommand"/>.</para>
    /// </summary>

    ILayoutSplitVerticalWithNextPageCommand LayoutSplitVerticalWithNextPage { get; }

    /// <summary>
    ///   Gets the <see cref="LayoutSplitSwapCommand"/>.</para>
    /// </summary>

    ILayoutSplitSwapCommand LayoutSplitSwap { get; }

    /// <summary>
    ///   Gets the <see cref="LayoutSplitSwap2Command"/>.</para>
    /// </summary>
    ///  <remarks>
    ///   <para>
    ///   Same as <see cref="LayoutSplitSwapCommand"/>, but does not Blank the screen in between.</para>
    ///   </remarks>

    ILayoutSplitSwap2Command LayoutSplitSwap2 { get; }

    /// <summary>
    ///   Gets the <see cref="LayoutFullCommand"/>.</para>
    /// </summary>

    ILayoutFullCommand LayoutFull { get; }

    /// <summary>
    ///   Gets the <see cref="NudgeLeftCommand"/>.</para>
    /// </summary>

    INudgeLeftCommand NudgeLeft { get; }


    /// <summary>
    ///   Gets the <see cref="NudgeRightCommand"/>.</para>
    /// </summary>

    INudgeRightCommand NudgeRight { get; }


    /// <summary>
    ///   Gets the <see cref="RotateLeftCommand"/>.</para>
    /// </summary>

    IRotateLeftCommand RotateLeft { get; }


    /// <summary>
    ///   Gets the <see cref="RotateRightCommand"/>.</para>
    /// </summary>

    IRotateRightCommand RotateRight { get; }

    /// <summary>
    ///   Gets the <see cref="SaveTreatmentCommand"/>.</para>
    /// </summary>

    ISaveTreatmentCommand SaveTreatment { get; }

    /// <summary>
    ///   Gets the <see cref="SaveTreatment2Command"/>.</para>
    /// </summary>
    ///  <remarks>
    ///   <para>
    ///   Same as <see cref="SaveTreatmentCommand"/>, except will not set the active treatment dirty and will not
    ///   attempt to stretch the end of the previous treatment.</para>
    ///    </remarks>

    ISaveTreatment2Command SaveTreatment2 { get; }

    /// <summary>
    ///   Gets the <see cref="UpdateTreatmentCommand"/>.</para>
    /// </summary>

    IUpdateTreatmentCommand UpdateTreatment { get; }

    /// <summary>
    ///   Gets the <see cref="PauseCommand"/>.</para>
    /// </summary>

    IPauseCommand Pause { get; }

    /// <summary>
    ///   Gets the <see cref="PlayCommand"/>.</para>
    /// </summary>

    IPlayCommand Play { get; }

    /// <summary>
    ///   Gets the <see cref="Pause2Command"/>.</para>
    /// </summary>

    IPause2Command Pause2 { get; }

    /// <summary>
    ///   Gets the <see cref="Play2Command"/>.</para>
    /// </summary>

    IPlay2Command Play2 { get; }

    /// <summary>
    ///   Gets the <see cref="FastForwardCommand"/>.</para>
    /// </summary>

    IFastForwardCommand FastForward { get; }

    /// <summary>
    ///   Gets the <see cref="FastReverseCommand"/>.</para>
    /// </summary>

    IFastReverseCommand FastReverse { get; }

    /// <summary>
    ///   Gets the <see cref="SlowForwardCommand"/>.</para>
    /// </summary>

    ISlowForwardCommand SlowForward { get; }

    /// <summary>
    ///   Gets the <see cref="SlowReverseCommand"/>.</para>
    /// </summary>

    ISlowReverseCommand SlowReverse { get; }

    /// <summary>
    ///   Gets the <see cref="StepForwardLargeCommand"/>.</para>
    /// </summary>

    IStepForwardLargeCommand StepForwardLarge { get; }

    /// <summary>
    ///   Gets the <see cref="StepForwardMediumCommand"/>.</para>
    /// </summary>

    IStepForwardMediumCommand StepForwardMedium { get; }

    /// <summary>
    ///   Gets the <see cref="StepBackwardLargeCommand"/>.</para>
    /// </summary>

    IStepBackwardLargeCommand StepBackwardLarge { get; }

    /// <summary>
    ///   Gets the <see cref="StepBackwardMediumCommand"/>.</para>
    /// </summary>

    IStepBackwardMediumCommand StepBackwardMedium { get; }

    /// <summary>
    ///   Gets the <see cref="SeekToBeginCommand"/>.</para>
    /// </summary>

    ISeekToBeginCommand SeekToBegin { get; }

    /// <summary>
    ///   Gets the <see cref="SeekToEndCommand"/>.</para>
    /// </summary>

    ISeekToEndCommand SeekToEnd { get; }

    /// <summary>
    ///   Gets the <see cref="FrameStepForwardCommand"/>.</para>
    /// </summary>

    IFrameStepForwardCommand FrameStepForward { get; }

    /// <summary>
    ///   Gets the <see cref="FrameStepBackwardCommand"/>.</para>
    /// </summary>

    IFrameStepBackwardCommand FrameStepBackward { get; }

    /// <summary>
    ///   Gets the <see cref="FrameStepForward2Command"/>.</para>
    /// </summary>

    IFrameStepForward2Command FrameStepForward2 { get; }

    /// <summary>
    ///   Gets the <see cref="FrameStepBackward2Command"/>.</para>
    /// </summary>

    IFrameStepBackward2Command FrameStepBackward2 { get; }

    /// <summary>
    ///   Gets the <see cref="CueStepForwardCommand"/>.</para>
    /// </summary>

    ICueStepForwardCommand CueStepForward { get; }

    /// <summary>
    ///   Gets the <see cref="CueStepBackwardCommand"/>.</para>
    /// </summary>

    ICueStepBackwardCommand CueStepBackward { get; }

    /// <summary>
    ///   Gets the <see cref="SaveClipCommand"/>.</para>
    /// </summary>

    ISaveClipCommand SaveClip { get; }

    /// <summary>
    ///   Gets the <see cref="UpdateClipCommand"/>.</para>
    /// </summary>

    IUpdateClipCommand UpdateClip { get; }

    /// <summary>
    ///   Gets the <see cref="CopyCanvasAsImageCommand"/>.</para>
    /// </summary>

    ICopyCanvasAsImageCommand CopyCanvasAsImage { get; }

    /// <summary>
    ///   Gets the <see cref="SaveCanvasAsImageCommand"/>.</para>
    /// </summary>

    ISaveCanvasAsImageCommand SaveCanvasAsImage { get; }

    /// <summary>
    ///   Gets the <see cref="CacheRecordCommand"/>.</para>
    /// </summary>

    ICacheRecordCommand CacheRecord { get; }

    /// <summary>
    ///   Gets the <see cref="ShowPageCommand"/>.</para>
    /// </summary>

    IShowPageCommand ShowPage { get; }

    /// <summary>
    ///   Gets the <see cref="ShowRecordCommand"/>.</para>
    /// </summary>

    IShowRecordCommand ShowRecord { get; }

    /// <summary>
    ///   Gets the <see cref="OblaRo.Commands.Playback.SeekToPositionCommand"/>.</para>
    /// </summary>

    ISeekToPositionCommand SeekToPosition { get; }

    /// <summary>
    ///   Gets the <see cref="ShowNextL1MediaCommand"/>.</para>
    /// </summary>

    IShowNextL1MediaCommand ShowNextL1Media { get; }

    /// <summary>
    ///   Gets the <see cref="ShowPreviousL1MediaCommand"/>.</para>
    /// </summary>

    IShowPreviousL1MediaCommand ShowPreviousL1Media { get; }

    /// <summary>
    ///   Gets the <see cref="ShowFirstL2MediaCommand"/>.</para>
    /// </summary>

    IShowFirstL2MediaCommand ShowFirstL2Media { get; }

    /// <summary>
    ///   Gets the <see cref="ShowLastL2MediaCommand"/>.</para>
    /// </summary>

    IShowLastL2MediaCommand ShowLastL2Media { get; }

    /// <summary>
    ///   Gets the <see cref="ShowNextL2MediaCommand"/>.</para>
    /// </summary>

    IShowNextL2MediaCommand ShowNextL2Media { get; }

    /// <summary>
    ///   Gets the <see cref="OblaRo.Commands.Presentation.ShowNextL2Media2Command"/>.</para>
    /// </summary>

    IShowNextL2Media2Command ShowNextL2Media2 { get; }

    /// <summary>
    ///   Gets the <see cref="ShowPreviousL2MediaCommand"/>.</para>
    /// </summary>

    IShowPreviousL2MediaCommand ShowPreviousL2Media { get; }

    /// <summary>
    ///   Gets the <see cref="OblaRo.Commands.Presentation.ShowPreviousL2Media2Command"/>.</para>
    /// </summary>

    IShowPreviousL2Media2Command ShowPreviousL2Media2 { get; }

    /// <summary>
    ///   Gets the <see cref="ShowNextL2MediaInAllPanesCommand"/>.</para>
    /// </summary>

    IShowNextL2MediaInAllPanesCommand ShowNextL2MediaInAllPanes { get; }

    /// <summary>
    ///   Gets the <see cref="ShowPreviousL2MediaInAllPanesCommand"/>.</para>
    /// </summary>

    IShowPreviousL2MediaInAllPanesCommand ShowPreviousL2MediaInAllPanes { get; }

    /// <summary>
    ///   Gets the <see cref="ShowNextTreatmentCommand"/>.</para>
    /// </summary>

    IShowNextTreatmentCommand ShowNextTreatment { get; }

    /// <summary>
    ///   Gets the <see cref="ShowPreviousTreatmentCommand"/>.</para>
    /// </summary>

    IShowPreviousTreatmentCommand ShowPreviousTreatment { get; }

    /// <summary>
    ///   Gets the <see cref="ShowNextSceneCommand"/>.</para>
    /// </summary>

    IShowNextSceneCommand ShowNextScene { get; }

    /// <summary>
    ///   Gets the <see cref="ShowPreviousSceneCommand"/>.</para>
    /// </summary>

    IShowPreviousSceneCommand ShowPreviousScene { get; }

    /// <summary>
    ///   Gets the <see cref="SelectNextPaneCommand"/>.</para>
    /// </summary>

    ISelectNextPaneCommand SelectNextPane { get; }

    /// <summary>
    ///   Gets the <see cref="SelectNextPane2Command"/>.</para>
    /// </summary>

    ISelectNextPane2Command SelectNextPane2 { get; }

    /// <summary>
    ///   Gets the <see cref="SelectPreviousPaneCommand"/>.</para>
    /// </summary>

    ISelectPreviousPaneCommand SelectPreviousPane { get; }

    /// <summary>
    ///   Gets the <see cref="ShowPreviousHistoryCommand"/>.</para>
    /// </summary>

    IShowPreviousHistoryCommand ShowPreviousHistory { get; }

    /// <summary>
    ///   Gets the <see cref="ShowNextHistoryCommand"/>.</para>
    /// </summary>

    IShowNextHistoryCommand ShowNextHistory { get; }

    /// <summary>
    ///   Gets the <see cref="PanToolCommand"/>.</para>
    /// </summary>

    IPanToolCommand PanTool { get; }

    /// <summary>
    ///   Gets the <see cref="ScrollDownCommand"/>.</para>
    /// </summary>

    IScrollDownCommand ScrollDown { get; }

    /// <summary>
    ///   Gets the <see cref="ScrollUpCommand"/>.</para>
    /// </summary>

    IScrollUpCommand ScrollUp { get; }

    /// <summary>
    ///   Gets the <see cref="OblaRo.Commands.Presentation.ScrollTextDownCommand"/>.</para>
    /// </summary>

    IScrollTextDownCommand ScrollTextDown { get; }

    /// <summary>
    ///   Gets the <see cref="OblaRo.Commands.Presentation.ScrollTextUpCommand"/>.</para>
    /// </summary>

    IScrollTextUpCommand ScrollTextUp { get; }

    /// <summary>
    ///   Gets the <see cref="CropZoomToolCommand"/>.</para>
    /// </summary>

    ICropZoomToolCommand CropZoomTool { get; }

    /// <summary>
    ///   Gets the <see cref="ZoomFullCommand"/>.</para>
    /// </summary>

    IZoomFullCommand ZoomFull { get; }

    /// <summary>
    ///   Gets the <see cref="ZoomFullHeightCommand"/>.</para>
    /// </summary>

    IZoomFullHeightCommand ZoomFullHeight { get; }

    /// <summary>
    ///   Gets the <see cref="ZoomFullWidthAtTopCommand"/>.</para>
    /// </summary>

    IZoomFullWidthAtTopCommand ZoomFullWidthAtTop { get; }

    /// <summary>
    ///   Gets the <see cref="ZoomFullWidthAtBottomCommand"/>.</para>
    /// </summary>

    IZoomFullWidthAtBottomCommand ZoomFullWidthAtBottom { get; }

    /// <summary>
    ///   Gets the <see cref="ZoomToolCommand"/>.</para>
    /// </summary>

    IZoomToolCommand ZoomTool { get; }

    /// <summary>
    ///   Gets the <see cref="ResetToolSettingsCommand"/>.</para>
    /// </summary>

    IResetToolSettingsCommand ResetToolSettings { get; }
}
