using OblaRo.Commands.Presentation;
using OblaRo.Drawing;
using ICommandManager = OblaRo.Services.ICommandManager;

namespace OblaRo.Commands
{
    /// <summary>
    /// Implements <see cref="IPresentationCommands"/>.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPresentationCommands))]
    public class PresentationCommands
        : IPresentationCommands
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PresentationCommands"/> class.
        /// </summary>
        /// <param name="commandManager">
        /// The main command manager.
        /// </param>
        public PresentationCommands(ICommandManager commandManager)
        {
            // Only the manager is stored; no command is fetched here. Building this single
            // instance never depends on the registry's contents, and every property below does its
            // lookup each time it is read.
            CommandManager = commandManager;
        }

        /// <summary>
        /// Gets the command manager.
        /// </summary>
        protected ICommandManager CommandManager { get; }

        /// <summary>
        /// Gets the command for the specified <see cref="CanvasTool"/>.
        /// </summary>
        /// <param name="tool">
        /// The <see cref="CanvasTool"/> value associated with a command.
        /// </param>
        public ICommand GetToolCommand(CanvasTool tool)
        {
            // Each case reads the registry at call time and nothing is cached. Two calls with the
            // same tool therefore return whatever the registry holds at that moment, which can
            // differ if it is replaced in between.
            switch (tool)
            {
                // The annotation cases all read from the Annotations group. When a CanvasTool
                // member is added, a case must be added here as well, or the new tool falls
                // through to null.
                case CanvasTool.Arrow:
                    return CommandManager.Commands.Annotations.ArrowTool;
                case CanvasTool.Line:
                    return CommandManager.Commands.Annotations.LineTool;
                case CanvasTool.Freehand:
                    return CommandManager.Commands.Annotations.FreehandTool;
                case CanvasTool.Callout:
                    return CommandManager.Commands.Annotations.CalloutTool;
                case CanvasTool.Highlight:
                    return CommandManager.Commands.Annotations.HighlightTool;
                case CanvasTool.Invert:
                    return CommandManager.Commands.Annotations.InvertTool;
                case CanvasTool.Ellipse:
                    return CommandManager.Commands.Annotations.EllipseTool;
                case CanvasTool.Rectangle:
                    return CommandManager.Commands.Annotations.RectangleTool;
                case CanvasTool.Polyline:
                    // Polyline returns the polygon tool command; there is no separate polyline
                    // entry here, so both names lead to one command.
                    return CommandManager.Commands.Annotations.PolygonTool;
                case CanvasTool.FilledEllipse:
                    return CommandManager.Commands.Annotations.FilledEllipseTool;
                case CanvasTool.FilledRectangle:
                    return CommandManager.Commands.Annotations.FilledRectangleTool;
                // FilledPolygon has its own command, unlike Polyline, which shares the polygon one
                // above.
                case CanvasTool.FilledPolygon:
                    return CommandManager.Commands.Annotations.FilledPolygonTool;
                // Select and Text go through the annotation group like the drawing tools, so
                // choosing them takes the same path as picking a shape.
                case CanvasTool.Select:
                    return CommandManager.Commands.Annotations.SelectTool;
                case CanvasTool.Text:
                    return CommandManager.Commands.Annotations.TextTool;
                case CanvasTool.Zoom:
                    // Zoom, CropZoom and Pan are resolved through this class's own properties
                    // rather than the annotation command set, so they go through the same registry
                    // lookup that ZoomTool, CropZoomTool and PanTool use. Moving them under
                    // Annotations would break that shared path.
                    return ZoomTool;
                case CanvasTool.CropZoom:
                    return CropZoomTool;
                // Redact sits after the zoom cases, but a switch has no order, so its position has
                // no effect on which command is returned.
                case CanvasTool.Redact:
                    return CommandManager.Commands.Annotations.RedactTool;
                case CanvasTool.Pan:
                    return PanTool;
                default:
                    // Any other value, including a number cast to CanvasTool that names no member,
                    // yields null rather than throwing, so callers must check the result before
                    // binding or executing it.
                    return null;
            }
        }

        //
        // UI Commands
        //
        #region UI Commands

        /// <summary>
        /// Gets the <see cref="ICollapseAllTreeNodesCommand"/> instance.
        /// </summary>
        public ICollapseAllTreeNodesCommand CollapseAllTreeNodes =>
            CommandManager.Commands.Get<ICollapseAllTreeNodesCommand>();

        /// <summary>
        /// Gets the <see cref="IBlankActivePaneCommand"/> instance.
        /// </summary>
        public IBlankActivePaneCommand BlankActivePane =>
            CommandManager.Commands.Get<IBlankActivePaneCommand>();

        /// <summary>
        /// Gets the <see cref="IBlankPresentationCommand"/> instance.
        /// </summary>
        public IBlankPresentationCommand BlankPresentation =>
            CommandManager.Commands.Get<IBlankPresentationCommand>();

        /// <summary>
        /// Gets the <see cref="IBlankVideoCommand"/> instance.
        /// </summary>
        public IBlankVideoCommand BlankVideo =>
            CommandManager.Commands.Get<IBlankVideoCommand>();

        /// <summary>
        /// Gets the <see cref="IStartPresentingCommand"/> instance.
        /// </summary>
        public IStartPresentingCommand StartPresenting =>
            CommandManager.Commands.Get<IStartPresentingCommand>();

        /// <summary>
        /// Gets the <see cref="IStopPresentingCommand"/> instance.
        /// </summary>
        public IStopPresentingCommand StopPresenting =>
            CommandManager.Commands.Get<IStopPresentingCommand>();

        /// <summary>
        /// Gets the <see cref="IPublishCommand"/> instance.
        /// </summary>
        public IPublishCommand Publish =>
            CommandManager.Commands.Get<IPublishCommand>();

        /// <summary>
        /// Gets the <see cref="IPublishAsTextCommand"/> instance.
        /// </summary>
        public IPublishAsTextCommand PublishAsText =>
            CommandManager.Commands.Get<IPublishAsTextCommand>();

        /// <summary>
        /// Gets the <see cref="IPublishFullCommand"/> instance.
        /// </summary>
        public IPublishFullCommand PublishFull =>
            CommandManager.Commands.Get<IPublishFullCommand>();

        /// <summary>
        /// Gets the <see cref="IReversePublishCommand"/> instance.
        /// </summary>
        public IReversePublishCommand ReversePublish =>
            CommandManager.Commands.Get<IReversePublishCommand>();

        /// <summary>
        /// Gets the <see cref="IPublishOnAirCommand"/> instance.
        /// </summary>
        public IPublishOnAirCommand PublishOnAir =>
            CommandManager.Commands.Get<IPublishOnAirCommand>();

        /// <summary>
        /// Gets the <see cref="IOpenFloatingDisplayCommand"/> instance.
        /// </summary>
        public IOpenFloatingDisplayCommand OpenFloatingDisplay =>
            CommandManager.Commands.Get<IOpenFloatingDisplayCommand>();

        /// <summary>
        /// Gets the <see cref="IAddToTargetNotebookCommand"/> instance.
        /// </summary>
        public IAddToTargetNotebookCommand AddToTargetNotebook =>
            CommandManager.Commands.Get<IAddToTargetNotebookCommand>();

        /// <summary>
        /// Gets the <see cref="IAddL1MediaToTargetNotebookCommand"/> instance.
        /// </summary>
        public IAddL1MediaToTargetNotebookCommand AddL1MediaToTargetNotebook =>
            CommandManager.Commands.Get<IAddL1MediaToTargetNotebookCommand>();

        /// <summary>
        /// Gets the <see cref="ISetTargetNotebookCommand"/> instance.
        /// </summary>
        public ISetTargetNotebookCommand SetTargetNotebook =>
            CommandManager.Commands.Get<ISetTargetNotebookCommand>();

        /// <summary>
        /// Gets the <see cref="IToggleOnAirCommand"/> instance.
        /// </summary>
        public IToggleOnAirCommand ToggleOnAir =>
            CommandManager.Commands.Get<IToggleOnAirCommand>();

        /// <summary>
        /// Gets the <see cref="IToggleToolbarCommand"/> instance.
        /// </summary>
        public IToggleToolbarCommand ToggleToolbar =>
            CommandManager.Commands.Get<IToggleToolbarCommand>();

        /// <summary>
        /// Gets the <see cref="IToggleStatusCommand"/> instance.
        /// </summary>
        public IToggleStatusCommand ToggleStatus =>
            CommandManager.Commands.Get<IToggleStatusCommand>();

        /// <summary>
        /// Gets the <see cref="IClearViewerCommand"/> instance.
        /// </summary>
        public IClearViewerCommand ClearViewer =>
            CommandManager.Commands.Get<IClearViewerCommand>();

        #endregion UI Commands

        //
        // Media Transformations 
        //
        #region Media Transformations

        /// <summary>
        /// Gets the <see cref="INudgeLeftCommand"/> instance.
        /// </summary>
        public INudgeLeftCommand NudgeLeft =>
            CommandManager.Commands.Get<INudgeLeftCommand>();

        /// <summary>
        /// Gets the <see cref="INudgeRightCommand"/> instance.
        /// </summary>
        public INudgeRightCommand NudgeRight =>
            CommandManager.Commands.Get<INudgeRightCommand>();

        /// <summary>
        /// Gets the <see cref="IRotateLeftCommand"/> instance.
        /// </summary>
        public IRotateLeftCommand RotateLeft =>
            CommandManager.Commands.Get<IRotateLeftCommand>();

        /// <summary>
        /// Gets the <see cref="IRotateRightCommand"/> instance.
        /// </summary>
        public IRotateRightCommand RotateRight =>
            CommandManager.Commands.Get<IRotateRightCommand>();

        /// <summary>
        /// Gets the <see cref="ISaveTreatmentCommand"/> instance.
        /// </summary>
        public ISaveTreatmentCommand SaveTreatment =>
            CommandManager.Commands.Get<ISaveTreatmentCommand>();

        /// <summary>
        /// Gets the <see cref="ISaveTreatment2Command"/> instance.
        /// </summary>
        public ISaveTreatment2Command SaveTreatment2 =>
            CommandManager.Commands.Get<ISaveTreatment2Command>();

        /// <summary>
        /// Gets the <see cref="IUpdateTreatmentCommand"/> instance.
        /// </summary>
        public IUpdateTreatmentCommand UpdateTreatment =>
            CommandManager.Commands.Get<IUpdateTreatmentCommand>();

        #endregion Media Transformations

        //
        // Media Playback Commands
        //
        #region Media Playback

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Playback.IPauseCommand"/> instance.
        /// </summary>
        public OblaRo.Commands.Playback.IPauseCommand Pause =>
            CommandManager.Commands.Get<OblaRo.Commands.Playback.IPauseCommand>();

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Playback.IPlayCommand"/> instance.
        /// </summary>
        public OblaRo.Commands.Playback.IPlayCommand Play =>
            CommandManager.Commands.Get<OblaRo.Commands.Playback.IPlayCommand>();

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Playback.IPause2Command"/> instance.
        /// </summary>
        public OblaRo.Commands.Playback.IPause2Command Pause2 =>
            CommandManager.Commands.Get<OblaRo.Commands.Playback.IPause2Command>();

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Playback.IPlay2Command"/> instance.
        /// </summary>
        public OblaRo.Commands.Playback.IPlay2Command Play2 =>
            CommandManager.Commands.Get<OblaRo.Commands.Playback.IPlay2Command>();

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Playback.IFastForwardCommand"/> instance.
        /// </summary>
        public OblaRo.Commands.Playback.IFastForwardCommand FastForward =>
            CommandManager.Commands.Get<OblaRo.Commands.Playback.IFastForwardCommand>();

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Playback.IFastReverseCommand"/> instance.
        /// </summary>
        public OblaRo.Commands.Playback.IFastReverseCommand FastReverse =>
            CommandManager.Commands.Get<OblaRo.Commands.Playback.IFastReverseCommand>();

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Playback.ISlowForwardCommand"/> instance.
        /// </summary>
        public OblaRo.Commands.Playback.ISlowForwardCommand SlowForward =>
            CommandManager.Commands.Get<OblaRo.Commands.Playback.ISlowForwardCommand>();

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Playback.ISlowReverseCommand"/> instance.
        /// </summary>
        public OblaRo.Commands.Playback.ISlowReverseCommand SlowReverse =>
            CommandManager.Commands.Get<OblaRo.Commands.Playback.ISlowReverseCommand>();

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Playback.IStepForwardLargeCommand"/> instance.
        /// </summary>
        public OblaRo.Commands.Playback.IStepForwardLargeCommand StepForwardLarge =>
            CommandManager.Commands.Get<OblaRo.Commands.Playback.IStepForwardLargeCommand>();

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Playback.IStepForwardMediumCommand"/> instance.
        /// </summary>
        public OblaRo.Commands.Playback.IStepForwardMediumCommand StepForwardMedium =>
            CommandManager.Commands.Get<OblaRo.Commands.Playback.IStepForwardMediumCommand>();

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Playback.IStepBackwardLargeCommand"/> instance.
        /// </summary>
        public OblaRo.Commands.Playback.IStepBackwardLargeCommand StepBackwardLarge =>
            CommandManager.Commands.Get<OblaRo.Commands.Playback.IStepBackwardLargeCommand>();

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Playback.IStepBackwardMediumCommand"/> instance.
        /// </summary>
        public OblaRo.Commands.Playback.IStepBackwardMediumCommand StepBackwardMedium =>
            CommandManager.Commands.Get<OblaRo.Commands.Playback.IStepBackwardMediumCommand>();

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Playback.ISeekToBeginCommand"/> instance.
        /// </summary>
        public OblaRo.Commands.Playback.ISeekToBeginCommand SeekToBegin =>
            CommandManager.Commands.Get<OblaRo.Commands.Playback.ISeekToBeginCommand>();

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Playback.ISeekToEndCommand"/> instance.
        /// </summary>
        public OblaRo.Commands.Playback.ISeekToEndCommand SeekToEnd =>
            CommandManager.Commands.Get<OblaRo.Commands.Playback.ISeekToEndCommand>();

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Playback.IFrameStepBackwardCommand"/> instance.
        /// </summary>
        public OblaRo.Commands.Playback.IFrameStepBackwardCommand FrameStepBackward =>
            CommandManager.Commands.Get<OblaRo.Commands.Playback.IFrameStepBackwardCommand>();

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Playback.IFrameStepForwardCommand"/> instance.
        /// </summary>
        public OblaRo.Commands.Playback.IFrameStepForwardCommand FrameStepForward =>
            CommandManager.Commands.Get<OblaRo.Commands.Playback.IFrameStepForwardCommand>();

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Playback.IFrameStepBackward2Command"/> instance.
        /// </summary>
        public OblaRo.Commands.Playback.IFrameStepBackward2Command FrameStepBackward2 =>
            CommandManager.Commands.Get<OblaRo.Commands.Playback.IFrameStepBackward2Command>();

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Playback.IFrameStepForward2Command"/> instance.
        /// </summary>
        public OblaRo.Commands.Playback.IFrameStepForward2Command FrameStepForward2 =>
            CommandManager.Commands.Get<OblaRo.Commands.Playback.IFrameStepForward2Command>();

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Playback.ICueStepForwardCommand"/> instance.
        /// </summary>
        public OblaRo.Commands.Playback.ICueStepForwardCommand CueStepForward =>
            CommandManager.Commands.Get<OblaRo.Commands.Playback.ICueStepForwardCommand>();

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Playback.ICueStepBackwardCommand"/> instance.
        /// </summary>
        public OblaRo.Commands.Playback.ICueStepBackwardCommand CueStepBackward =>
            CommandManager.Commands.Get<OblaRo.Commands.Playback.ICueStepBackwardCommand>();

        /// <summary>
        /// Gets the <see cref="ISaveClipCommand"/> instance.
        /// </summary>
        public ISaveClipCommand SaveClip =>
            CommandManager.Commands.Get<ISaveClipCommand>();

        /// <summary>
        /// Gets the <see cref="IUpdateClipCommand"/> instance.
        /// </summary>
        public IUpdateClipCommand UpdateClip =>
            CommandManager.Commands.Get<IUpdateClipCommand>();

        /// <summary>
        /// Gets the <see cref="ICopyCanvasAsImageCommand"/> instance.
        /// </summary>
        public ICopyCanvasAsImageCommand CopyCanvasAsImage =>
            CommandManager.Commands.Get<ICopyCanvasAsImageCommand>();

        /// <summary>
        /// Gets the <see cref="ISaveCanvasAsImageCommand"/> instance.
        /// </summary>
        public ISaveCanvasAsImageCommand SaveCanvasAsImage =>
            CommandManager.Commands.Get<ISaveCanvasAsImageCommand>();

        /// <summary>
        /// Gets the <see cref="ICacheRecordCommand"/> instance.
        /// </summary>
        public ICacheRecordCommand CacheRecord =>
            CommandManager.Commands.Get<ICacheRecordCommand>();

        /// <summary>
        /// Gets the <see cref="IShowPageCommand"/> instance.
        /// </summary>
        public IShowPageCommand ShowPage =>
            CommandManager.Commands.Get<IShowPageCommand>();

        /// <summary>
        /// Gets the <see cref="IShowRecordCommand"/> instance.
        /// </summary>
        public IShowRecordCommand ShowRecord =>
            CommandManager.Commands.Get<IShowRecordCommand>();

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Playback.ISeekToPositionCommand"/> instance.
        /// </summary>
        public OblaRo.Commands.Playback.ISeekToPositionCommand SeekToPosition =>
            CommandManager.Commands.Get<OblaRo.Commands.Playback.ISeekToPositionCommand>();

        #endregion Media Playback

        //
        // Navigation
        //
        #region Navigation

        /// <summary>
        /// Gets the <see cref="IShowNextL1MediaCommand"/> instance.
        /// </summary>
        public IShowNextL1MediaCommand ShowNextL1Media =>
            CommandManager.Commands.Get<IShowNextL1MediaCommand>();

        /// <summary>
        /// Gets the <see cref="IShowPreviousL1MediaCommand"/> instance.
        /// </summary>
        public IShowPreviousL1MediaCommand ShowPreviousL1Media =>
            CommandManager.Commands.Get<IShowPreviousL1MediaCommand>();

        /// <summary>
        /// Gets the <see cref="IShowFirstL2MediaCommand"/> instance.
        /// </summary>
        public IShowFirstL2MediaCommand ShowFirstL2Media =>
            CommandManager.Commands.Get<IShowFirstL2MediaCommand>();

        /// <summary>
        /// Gets the <see cref="IShowLastL2MediaCommand"/> instance.
        /// </summary>
        public IShowLastL2MediaCommand ShowLastL2Media =>
            CommandManager.Commands.Get<IShowLastL2MediaCommand>();

        /// <summary>
        /// Gets the <see cref="IShowNextL2MediaCommand"/> instance.
        /// </summary>
        public IShowNextL2MediaCommand ShowNextL2Media =>
            CommandManager.Commands.Get<IShowNextL2MediaCommand>();

        /// <summary>
        /// Gets the <see cref="IShowPreviousL2MediaCommand"/> instance.
        /// </summary>
        public IShowPreviousL2MediaCommand ShowPreviousL2Media =>
            CommandManager.Commands.Get<IShowPreviousL2MediaCommand>();

        /// <summary>
        /// Gets the <see cref="IShowNextL2Media2Command"/> instance.
        /// </summary>
        public IShowNextL2Media2Command ShowNextL2Media2 =>
            CommandManager.Commands.Get<IShowNextL2Media2Command>();

        /// <summary>
        /// Gets the <see cref="IShowPreviousL2Media2Command"/> instance.
        /// </summary>
        public IShowPreviousL2Media2Command ShowPreviousL2Media2 =>
            CommandManager.Commands.Get<IShowPreviousL2Media2Command>();

        /// <summary>
        /// Gets the <see cref="IShowNextL2MediaInAllPanesCommand"/> instance.
        /// </summary>
        public IShowNextL2MediaInAllPanesCommand ShowNextL2MediaInAllPanes =>
            CommandManager.Commands.Get<IShowNextL2MediaInAllPanesCommand>();

        /// <summary>
        /// Gets the <see cref="IShowPreviousL2MediaInAllPanesCommand"/> instance.
        /// </summary>
        public IShowPreviousL2MediaInAllPanesCommand ShowPreviousL2MediaInAllPanes =>
            CommandManager.Commands.Get<IShowPreviousL2MediaInAllPanesCommand>();

        /// <summary>
        /// Gets the <see cref="IShowNextTreatmentCommand"/> instance.
        /// </summary>
        public IShowNextTreatmentCommand ShowNextTreatment =>
            CommandManager.Commands.Get<IShowNextTreatmentCommand>();

        /// <summary>
        /// Gets the <see cref="IShowPreviousTreatmentCommand"/> instance.
        /// </summary>
        public IShowPreviousTreatmentCommand ShowPreviousTreatment =>
            CommandManager.Commands.Get<IShowPreviousTreatmentCommand>();

        /// <summary>
        /// Gets the <see cref="IShowNextSceneCommand"/> instance.
        /// </summary>
        public IShowNextSceneCommand ShowNextScene =>
            CommandManager.Commands.Get<IShowNextSceneCommand>();

        /// <summary>
        /// Gets the <see cref="IShowPreviousSceneCommand"/> instance.
        /// </summary>
        public IShowPreviousSceneCommand ShowPreviousScene =>
            CommandManager.Commands.Get<IShowPreviousSceneCommand>();

        /// <summary>
        /// Gets the <see cref="IShowPreviousHistoryCommand"/> instance.
        /// </summary>
        public IShowPreviousHistoryCommand ShowPreviousHistory =>
            CommandManager.Commands.Get<IShowPreviousHistoryCommand>();

        /// <summary>
        /// Gets the <see cref="IShowNextHistoryCommand"/> instance.
        /// </summary>
        public IShowNextHistoryCommand ShowNextHistory =>
            CommandManager.Commands.Get<IShowNextHistoryCommand>();

        /// <summary>
        /// Gets the <see cref="ISelectNextPane2Command"/> instance.
        /// </summary>
        public ISelectNextPane2Command SelectNextPane2 =>
            CommandManager.Commands.Get<ISelectNextPane2Command>();

        /// <summary>
        /// Gets the <see cref="ISelectNextPaneCommand"/> instance.
        /// </summary>
        public ISelectNextPaneCommand SelectNextPane =>
            CommandManager.Commands.Get<ISelectNextPaneCommand>();

        /// <summary>
        /// Gets the <see cref="ISelectPreviousPaneCommand"/> instance.
        /// </summary>
        public ISelectPreviousPaneCommand SelectPreviousPane =>
            CommandManager.Commands.Get<ISelectPreviousPaneCommand>();

        #endregion Navigation

        //
        // Layout
        //
        #region Layout Commands

        /// <summary>
        /// Gets the <see cref="ILayoutSplitHorizontalCommand"/> instance.
        /// </summary>
        public ILayoutSplitHorizontalCommand LayoutSplitHorizontal =>
            CommandManager.Commands.Get<ILayoutSplitHorizontalCommand>();

        /// <summary>
        /// Gets the <see cref="ILayoutSplitHorizontalWithNextPageCommand"/> instance.
        /// </summary>
        public ILayoutSplitHorizontalWithNextPageCommand LayoutSplitHorizontalWithNextPage =>
            CommandManager.Commands.Get<ILayoutSplitHorizontalWithNextPageCommand>();

        /// <summary>
        /// Gets the <see cref="ILayoutSplitVerticalCommand"/> instance.
        /// </summary>
        public ILayoutSplitVerticalCommand LayoutSplitVertical =>
            CommandManager.Commands.Get<ILayoutSplitVerticalCommand>();

        /// <summary>
        /// Gets the <see cref="ILayoutSplitVerticalWithNextPageCommand"/> instance.
        /// </summary>
        public ILayoutSplitVerticalWithNextPageCommand LayoutSplitVerticalWithNextPage =>
            CommandManager.Commands.Get<ILayoutSplitVerticalWithNextPageCommand>();

        /// <summary>
        /// Gets the <see cref="ILayoutFullCommand"/> instance.
        /// </summary>
        public ILayoutFullCommand LayoutFull =>
            CommandManager.Commands.Get<ILayoutFullCommand>();

        /// <summary>
        /// Gets the <see cref="ILayoutSplitSwapCommand"/> instance.
        /// </summary>
        public ILayoutSplitSwapCommand LayoutSplitSwap =>
            CommandManager.Commands.Get<ILayoutSplitSwapCommand>();

        /// <summary>
        /// Gets the <see cref="ILayoutSplitSwap2Command"/> instance.
        /// </summary>
        public ILayoutSplitSwap2Command LayoutSplitSwap2 =>
            CommandManager.Commands.Get<ILayoutSplitSwap2Command>();

        #endregion Layout Commands

        //
        // Zooming and Panning
        //
        #region ZoomAndPan

        /// <summary>
        /// Gets the <see cref="IPanToolCommand"/> instance.
        /// </summary>
        public IPanToolCommand PanTool =>
            CommandManager.Commands.Get<IPanToolCommand>();

        /// <summary>
        /// Gets the <see cref="IScrollDownCommand"/> instance.
        /// </summary>
        public IScrollDownCommand ScrollDown =>
            CommandManager.Commands.Get<IScrollDownCommand>();

        /// <summary>
        /// Gets the <see cref="IScrollUpCommand"/> instance.
        /// </summary>
        public IScrollUpCommand ScrollUp =>
            CommandManager.Commands.Get<IScrollUpCommand>();

        /// <summary>
        /// Gets the <see cref="IScrollTextDownCommand"/> instance.
        /// </summary>
        public IScrollTextDownCommand ScrollTextDown =>
            CommandManager.Commands.Get<IScrollTextDownCommand>();

        /// <summary>
        /// Gets the <see cref="IScrollTextUpCommand"/> instance.
        /// </summary>
        public IScrollTextUpCommand ScrollTextUp =>
            CommandManager.Commands.Get<IScrollTextUpCommand>();

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Annotations.ICropZoomToolCommand"/> instance.
        /// </summary>
        public OblaRo.Commands.Annotations.ICropZoomToolCommand CropZoomTool =>
            CommandManager.Commands.Get<OblaRo.Commands.Annotations.ICropZoomToolCommand>();

        /// <summary>
        /// Gets the <see cref="IZoomFullCommand"/> instance.
        /// </summary>
        public IZoomFullCommand ZoomFull =>
            CommandManager.Commands.Get<IZoomFullCommand>();

        /// <summary>
        /// Gets the <see cref="IZoomFullHeightCommand"/> instance.
        /// </summary>
        public IZoomFullHeightCommand ZoomFullHeight =>
            CommandManager.Commands.Get<IZoomFullHeightCommand>();

        /// <summary>
        /// Gets the <see cref="IZoomFullWidthAtTopCommand"/> instance.
        /// </summary>
        public IZoomFullWidthAtTopCommand ZoomFullWidthAtTop =>
            CommandManager.Commands.Get<IZoomFullWidthAtTopCommand>();

        /// <summary>
        /// Gets the <see cref="IZoomFullWidthAtBottomCommand"/> instance.
        /// </summary>
        public IZoomFullWidthAtBottomCommand ZoomFullWidthAtBottom =>
            CommandManager.Commands.Get<IZoomFullWidthAtBottomCommand>();

        /// <summary>
        /// Gets the <see cref="IZoomToolCommand"/> instance.
        /// </summary>
        public IZoomToolCommand ZoomTool =>
            CommandManager.Commands.Get<IZoomToolCommand>();

        /// <summary>
        /// Gets the <see cref="OblaRo.Commands.Annotations.IResetToolSettingsCommand"/> instance.
        /// </summary>
        public OblaRo.Commands.Annotations.IResetToolSettingsCommand ResetToolSettings =>
            CommandManager.Commands.Get<OblaRo.Commands.Annotations.IResetToolSettingsCommand>();

        #endregion ZoomAndPan
    }
}
