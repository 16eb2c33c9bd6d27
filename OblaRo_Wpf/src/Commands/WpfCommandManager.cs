/*
 * Adds the desktop-specific parts of command handling: it builds hotkeys from keyboard events,
 * assigns every command's default shortcut and keeps commands in step with the user's saved
 * shortcuts. Initialize first sets the defaults, then subscribes to the custom-hotkey setting, and
 * only then runs the base initialization. When the saved shortcuts change, each command's existing
 * hotkey object is overwritten in place, either from the saved entry or from its default. After
 * that, ForceRequery refreshes bindings on the UI dispatcher so that CanExecute states and the
 * pause markers of transcript lines are read again. The constructor also publishes the instance
 * through a static property.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels.Designations;
using OblaRo.Views.Designations;
using OblaRo.Utils;
using OblaRo.ViewModels;
using OblaRo.Windows;

namespace OblaRo.Commands;

[ServiceRegistration(ServiceInstanceScope.Single, typeof(ICommandManager))]
public partial class WpfCommandManager : CommandManager
{
    /// <summary>
    /// Turns a raw key event into a hotkey object; it is used only through CreateHotkey.
    /// </summary>
    private readonly Func<KeyEventArgs, IWpfHotkey> _wpfHotkeyFactory;

    public WpfCommandManager(
        Lazy<ICommands> commands,
        Func<IHotkey> hotkeyFactory,
        Func<string, IHotkey> stringHotkeyFactory,
        Func<KeyEventArgs, IWpfHotkey> wpfHotkeyFactory,
        Lazy<ICommandContext> commandContext,
        Lazy<IOblaRoContext> oblaRoContext)
            : base(commands, hotkeyFactory, stringHotkeyFactory, commandContext, oblaRoContext)
    {
        _wpfHotkeyFactory = wpfHotkeyFactory;
        // Each construction overwrites Instance, so it stays null until the first instance is
        // built.
        Instance = this;
    }

    public static WpfCommandManager Instance { get; private set; }

    /// <summary>
    /// Gets the <see cref="CommandManager"/>'s instance of 
    /// <see cref="IWpfCommands"/>, configured for Windows Presentation Foundation.
    /// </summary>
    protected new IWpfCommands Commands => (IWpfCommands)base.Commands;

    /// <inheritdoc />
    public override Task Initialize()
    {
        // The defaults are assigned before the settings handler is attached, so the handler always
        // finds the command hotkeys already populated.
        RegisterHotkeys();
        BindHotkeySettings();
        return base.Initialize();
    }

    public IWpfHotkey CreateHotkey(KeyEventArgs e) =>
        _wpfHotkeyFactory.Invoke(e);

    /// <summary>
    /// Returns the dispatcher operation's task, so callers can await the point at which the
    /// bindings have been refreshed.
    /// </summary>
    protected override Task ForceRequery()
    {
        // Kick the CanExecute bindings by updating the binding
        // targets starting at the app's root element.
        var app = Application.Current;
        return app.Dispatcher.InvokeAsync(() =>
        {
            // Refreshes the binding targets from the application root so that command CanExecute
            // bindings are evaluated again.
            app.UpdateBindingTargets();

            // Only the most recently focused transcript viewer receives the extra line-by-line
            // refresh.
            if (CommandContext.NavigationService.TryGetLastFocused(out ITranscriptViewerViewModel? viewerViewModel))
            {
                foreach (var transcriptLine in viewerViewModel.TranscriptLines)
                {
                    // Raises HasPause for each line so its binding re-reads the value; lines that
                    // are not ISender, or that have no subscribers, are skipped through the null
                    // checks.
                    var pcArgs = new PropertyChangedEventArgs(nameof(ITranscriptLineViewModel.HasPause));
                    (transcriptLine as ISender)?.PropertyChanged?.Invoke(transcriptLine, pcArgs);
                }

                // The grid refresh applies only when the view model's platform view is a
                // TranscriptViewerView.
                if (((IViewModel)viewerViewModel).PlatformView is TranscriptViewerView viewerView)
                {
                    viewerView.TranscriptGrid.UpdateBindingTargets();
                }
            }
        }).Task;
    }

    /// <summary>
    /// Sets up the default hotkeys of the commands.
    /// </summary>
    protected virtual void RegisterHotkeys()
    {
        // Short local names for the three command sub-groups used in the blocks below.
        var designations = Commands.Designations;
        var annotations = Commands.Annotations;
        var presentation = Commands.Presentation;

        // No check is made for shared keys here: Space goes to both Play and Pause, Ctrl+S to
        // AddDesignation, SaveClip and SaveTreatment, and Ctrl+F to SearchMediaBar and
        // ClearLinkedMedia.
        Commands.DeleteRecords.TrySetHotkey("Shift+Del", true, true);
        Commands.EditRecords.TrySetHotkey("F2", true, true);
        Commands.Exit.TrySetHotkey("Alt+F4", true, true);
        Commands.NewCase.TrySetHotkey("Ctrl+N", true, true);
        Commands.OpenCase.TrySetHotkey("Ctrl+O", true, true);
        Commands.OpenLastCase.TrySetHotkey("Ctrl+L", true, true);
        // Commands that are only marked as not read-only get no default key here but stay open to
        // user assignment.
        Commands.OptimizeMedia.IsHotkeyReadOnly = false;
        Commands.Print.TrySetHotkey("Ctrl+P", true, true);
        Commands.RefreshCase.TrySetHotkey("F9", true, true);
        Commands.SearchMediaBar.TrySetHotkey("Ctrl+F", true, true);
        Commands.MarkMediaAsAdmitted.IsHotkeyReadOnly = false;
        Commands.MarkL1MediaAsAdmitted.IsHotkeyReadOnly = false;
        Commands.UnmarkMediaAsAdmitted.IsHotkeyReadOnly = false;
        Commands.AddExhibitSticker.IsHotkeyReadOnly = false;
        Commands.CreateDocument.IsHotkeyReadOnly = false;
        Commands.ShowLogView.TrySetHotkey("F12", true, true);
        Commands.ShowPropertiesView.TrySetHotkey("F4", true, true);
        Commands.ShowDashboardView.TrySetHotkey("F6", true, true);
        Commands.ShowDesignationEditorView.TrySetHotkey("F7", true, true);
        Commands.ShowViewerView.TrySetHotkey("F8", true, true);
        Commands.ShowDesignationsSidebar.TrySetHotkey("Alt+1", true, true);
        Commands.ShowMediaScriptsSidebar.TrySetHotkey("Alt+2", true, true);
        Commands.ShowNotebooksSidebar.TrySetHotkey("Alt+3", true, true);
        Commands.ShowDesignationsSidebarWithSelected.TrySetHotkey("Alt+Shift+1", true, true);
        Commands.ShowMediaScriptsSidebarWithSelected.TrySetHotkey("Alt+Shift+2", true, true);
        Commands.ShowNotebooksSidebarWithSelected.TrySetHotkey("Alt+Shift+3", true, true);
        Commands.RemoveBatesNumbers.IsHotkeyReadOnly = false;
        Commands.RenumberIds.IsHotkeyReadOnly = false;
        Commands.ResetSettings.IsHotkeyReadOnly = false;
        Commands.VideoExport.IsHotkeyReadOnly = false;
        Commands.ShowDatabaseTools.IsHotkeyReadOnly = false;
        Commands.ShowDesignationsWizardView.IsHotkeyReadOnly = false;
        Commands.ShowTranscriptSyncherView.IsHotkeyReadOnly = false;
        Commands.HideDashboardView.IsHotkeyReadOnly = false;
        Commands.AddBatesNumbers.IsHotkeyReadOnly = false;
        Commands.ClearRecentCases.IsHotkeyReadOnly = false;
        Commands.DeskewPages.IsHotkeyReadOnly = false;
        Commands.EditHighlighters.IsHotkeyReadOnly = false;
        Commands.ImageExport.IsHotkeyReadOnly = false;
        Commands.RemapMediaFiles.IsHotkeyReadOnly = false;
        Commands.ShowTimelineScriptsSidebar.IsHotkeyReadOnly = false;
        Commands.ShowTimelineScriptsSidebarWithSelected.IsHotkeyReadOnly = false;
        Commands.ShowPreferencesView.IsHotkeyReadOnly = false;
        Commands.MediaExport.IsHotkeyReadOnly = false;
        // Read-only commands are never reset to their default by HandleCustomHotkeysChanged,
        // although a saved entry still replaces their key; Exit keeps Alt+F4 from above.
        Commands.ShowMonkeyView.IsHotkeyReadOnly = true;
        Commands.Exit.IsHotkeyReadOnly = true;

        // The designation group starts here; some of its keys overlap with the main group, for
        // example Ctrl+F.
        Commands.CollapseAllTreeNodes.TrySetHotkey("Ctrl+F9", true, true);
        designations.AddDesignation.TrySetHotkey("Ctrl+S", true, true);
        designations.PreviewTunePosition.TrySetHotkey("Ctrl+Space", true, true);
        designations.SaveTunePosition.TrySetHotkey("Enter", true, true);
        designations.SaveTunePositionAndSelectNext.TrySetHotkey("Ctrl+Enter", true, true);
        designations.ClearLinkedMedia.TrySetHotkey("Ctrl+F", true, true);
        designations.ToggleScrollingText.TrySetHotkey("T", true, true);
        designations.ToggleVideo.TrySetHotkey("Shift+V", true, true);
        designations.ToggleLinkSplitScreen.TrySetHotkey("Ctrl+Shift+F", true, true);
        presentation.BlankActivePane.TrySetHotkey("B", true, true);
        presentation.StopPresenting.TrySetHotkey("Esc", true, true);
        presentation.StartPresenting.TrySetHotkey("Ctrl+F5", true, true);
        presentation.Publish.TrySetHotkey("F5", true, true);
        presentation.PublishFull.TrySetHotkey("Ctrl+Shift+F5", true, true);
        presentation.ReversePublish.TrySetHotkey("Alt+F5", true, true);
        presentation.PublishOnAir.TrySetHotkey("Shift+F5", true, true);
        presentation.ToggleStatus.TrySetHotkey("Shift+B", true, true);
        presentation.ToggleToolbar.TrySetHotkey("Ctrl+T", true, true);
        presentation.ToggleOnAir.TrySetHotkey("Alt+M", true, true);
        presentation.Pause.TrySetHotkey("Space", true, true);
        presentation.Play.TrySetHotkey("Space", true, true);
        presentation.Pause2.TrySetHotkey("V", true, true);
        presentation.Play2.TrySetHotkey("V", true, true);
        presentation.StepForwardMedium.TrySetHotkey("Ctrl+→", true, true);
        presentation.StepBackwardMedium.TrySetHotkey("Ctrl+←", true, true);
        presentation.StepForwardLarge.TrySetHotkey("Alt+→", true, true);
        presentation.StepBackwardLarge.TrySetHotkey("Alt+←", true, true);
        presentation.FrameStepForward.TrySetHotkey("→", true, true);
        presentation.FrameStepBackward.TrySetHotkey("←", true, true);
        presentation.FrameStepForward2.TrySetHotkey("Shift+→", true, true);
        presentation.FrameStepBackward2.TrySetHotkey("Shift+←", true, true);
        presentation.CueStepForward.TrySetHotkey("Ctrl+PgDn", true, true);
        presentation.CueStepBackward.TrySetHotkey("Ctrl+PgUp", true, true);
        presentation.BlankVideo.TrySetHotkey("Shift+V", true, true);
        presentation.CropZoomTool.TrySetHotkey("Shift+Z", true, true);
        presentation.NudgeLeft.TrySetHotkey("Shift+[", true, true);
        presentation.NudgeRight.TrySetHotkey("Shift+]", true, true);
        presentation.PanTool.TrySetHotkey("S", true, true);
        presentation.RotateLeft.TrySetHotkey("[", true, true);
        presentation.RotateRight.TrySetHotkey("]", true, true);
        presentation.ZoomFullHeight.TrySetHotkey("F", true, true);
        presentation.ZoomFullWidthAtTop.TrySetHotkey("W", true, true);
        presentation.ZoomFullWidthAtBottom.TrySetHotkey("Shift+W", true, true);
        presentation.ZoomTool.TrySetHotkey("Z", true, true);
        presentation.LayoutSplitHorizontal.TrySetHotkey("\\", true, true);
        presentation.LayoutSplitVertical.TrySetHotkey("/", true, true);
        presentation.LayoutSplitHorizontalWithNextPage.TrySetHotkey("Ctrl+\\", true, true);
        presentation.LayoutSplitVerticalWithNextPage.TrySetHotkey("Ctrl+/", true, true);
        presentation.LayoutSplitSwap.TrySetHotkey("Alt+/", true, true);
        presentation.LayoutSplitSwap2.TrySetHotkey("Alt+\\", true, true);
        presentation.ScrollDown.TrySetHotkey("PgDn", true, true);
        presentation.ScrollUp.TrySetHotkey("PgUp", true, true);
        presentation.ScrollTextDown.TrySetHotkey("↓", true, true);
        presentation.ScrollTextUp.TrySetHotkey("↑", true, true);
        presentation.ClearViewer.TrySetHotkey("Esc", true, true);
        presentation.CacheRecord.TrySetHotkey("Alt+X", true, true);
        presentation.SaveClip.TrySetHotkey("Ctrl+S", true, true);
        presentation.SaveTreatment.TrySetHotkey("Ctrl+S", true, true);
        presentation.SaveTreatment2.TrySetHotkey("M", true, true);
        presentation.SelectNextPane.TrySetHotkey("Tab", true, true);
        presentation.SelectNextPane2.TrySetHotkey("=", true, true);
        presentation.ShowFirstL2Media.TrySetHotkey("Home", true, true);
        presentation.ShowLastL2Media.TrySetHotkey("End", true, true);
        presentation.ShowNextL1Media.TrySetHotkey("Shift+.", true, true);
        presentation.ShowNextL2Media.TrySetHotkey("→", true, true);
        presentation.ShowNextL2Media2.TrySetHotkey(".", true, true);
        presentation.ShowNextL2MediaInAllPanes.TrySetHotkey("Ctrl+→", true, true);
        presentation.ShowPreviousL1Media.TrySetHotkey("Shift+Comma", true, true);
        presentation.ShowPreviousL2Media.TrySetHotkey("←", true, true);
        presentation.ShowPreviousL2Media2.TrySetHotkey("Comma", true, true);
        presentation.ShowPreviousL2MediaInAllPanes.TrySetHotkey("Ctrl+←", true, true);
        presentation.ShowPreviousTreatment.TrySetHotkey("↑", true, true);
        presentation.ShowNextTreatment.TrySetHotkey("↓", true, true);
        presentation.ShowPreviousScene.TrySetHotkey("Alt+←", true, true);
        presentation.ShowNextScene.TrySetHotkey("Alt+→", true, true);
        presentation.ShowPreviousHistory.TrySetHotkey("Ctrl+Shift+Comma", true, true);
        presentation.ShowNextHistory.TrySetHotkey("Ctrl+Shift+.", true, true);
        presentation.SelectPreviousPane.TrySetHotkey("Shift+Tab", true, true);
        presentation.ShowRecord.TrySetHotkey("X", true, true);
        presentation.SeekToPosition.TrySetHotkey("Ctrl+J", true, true);
        presentation.UpdateTreatment.TrySetHotkey("Ctrl+U", true, true);
        presentation.UpdateClip.TrySetHotkey("Ctrl+U", true, true);
        presentation.AddToTargetNotebook.TrySetHotkey("Ctrl+B", true, true);
        presentation.AddL1MediaToTargetNotebook.TrySetHotkey("Alt+B", true, true);
        presentation.CopyCanvasAsImage.TrySetHotkey("Ctrl+Alt+C", true, true);

        // Presentation commands that get no default key but can be assigned one by the user.
        presentation.BlankPresentation.IsHotkeyReadOnly = false;
        presentation.ZoomFull.IsHotkeyReadOnly = false;
        presentation.ResetToolSettings.IsHotkeyReadOnly = false;
        presentation.FastForward.IsHotkeyReadOnly = false;
        presentation.FastReverse.IsHotkeyReadOnly = false;
        presentation.SlowForward.IsHotkeyReadOnly = false;
        presentation.SlowReverse.IsHotkeyReadOnly = false;
        presentation.SeekToBegin.IsHotkeyReadOnly = false;
        presentation.SeekToEnd.IsHotkeyReadOnly = false;
        presentation.SaveCanvasAsImage.IsHotkeyReadOnly = false;
        presentation.SetTargetNotebook.IsHotkeyReadOnly = false;
        presentation.LayoutFull.IsHotkeyReadOnly = false;
        presentation.PublishAsText.IsHotkeyReadOnly = false;

        // Annotation tool shortcuts; the Del key is shared by EraseBack2 and EraseSelected.
        annotations.ArrowTool.TrySetHotkey("Shift+A", true, true);
        annotations.CalloutTool.TrySetHotkey("C", true, true);
        // Presets 0 through 9 map to Shift plus the digit of the same number.
        annotations.ColorPreset0.TrySetHotkey("Shift+0", true, true);
        annotations.ColorPreset1.TrySetHotkey("Shift+1", true, true);
        annotations.ColorPreset2.TrySetHotkey("Shift+2", true, true);
        annotations.ColorPreset3.TrySetHotkey("Shift+3", true, true);
        annotations.ColorPreset4.TrySetHotkey("Shift+4", true, true);
        annotations.ColorPreset5.TrySetHotkey("Shift+5", true, true);
        annotations.ColorPreset6.TrySetHotkey("Shift+6", true, true);
        annotations.ColorPreset7.TrySetHotkey("Shift+7", true, true);
        annotations.ColorPreset8.TrySetHotkey("Shift+8", true, true);
        annotations.ColorPreset9.TrySetHotkey("Shift+9", true, true);
        annotations.DrawingTool.TrySetHotkey("D", true, true);
        annotations.EllipseTool.TrySetHotkey("Shift+C", true, true);
        annotations.EraseAll.TrySetHotkey("E", true, true);
        annotations.EraseBack.TrySetHotkey("Ctrl+E", true, true);
        annotations.EraseBack2.TrySetHotkey("Del", true, true);
        annotations.EraseSelected.TrySetHotkey("Del", true, true);
        annotations.FilledEllipseTool.TrySetHotkey("Ctrl+Shift+C", true, true);
        annotations.FilledPolygonTool.TrySetHotkey("Ctrl+Shift+H", true, true);
        annotations.FilledRectangleTool.TrySetHotkey("Ctrl+Shift+S", true, true);
        annotations.FreehandTool.TrySetHotkey("Shift+F", true, true);
        annotations.HighlightTool.TrySetHotkey("H", true, true);
        annotations.InvertTool.TrySetHotkey("I", true, true);
        annotations.LineTool.TrySetHotkey("Shift+L", true, true);
        annotations.PolygonTool.TrySetHotkey("Shift+H", true, true);
        annotations.RectangleTool.TrySetHotkey("Shift+S", true, true);
        annotations.RedactTool.TrySetHotkey("R", true, true);
        annotations.SelectTool.TrySetHotkey("A", true, true);
        annotations.TextTool.TrySetHotkey("Shift+T", true, true);
    }

    /// <summary>
    /// The handler runs only on later ItemsChanged events; subscribing does not apply the saved
    /// keys that already exist.
    /// </summary>
    private void BindHotkeySettings()
    {
        // Listen for changes in hotkey settings and re-register them as needed.
        OblaRoContext.AppSettings.UserInterface.CustomHotkeys
            .ItemsChanged += HandleCustomHotkeysChanged;
    }

    /// <summary>
    /// Every change to the saved custom keys reapplies all of them: a command with a saved entry
    /// takes that key (or its default when the text makes no hotkey), an edited command without
    /// one goes back to its default.
    /// </summary>
    private void HandleCustomHotkeysChanged(object? sender, EventArgs e)
    {
        // The snapshot is read once per change, so every command is matched against the same set
        // of entries.
        var customHotkeys = OblaRoContext.AppSettings.UserInterface.CustomHotkeys.ReadOnly;

        foreach (var command in Commands.All)
        {
            // When several entries name the same command, only the first one is used.
            var customHotkey = customHotkeys.FirstOrDefault(h => h.Command == command.CommandName);
            var hotkey = command.Hotkey;

            // A command without a hotkey object has nothing to write into, so any saved entry for
            // it is ignored.
            if (hotkey == null)
            {
                continue;
            }

            // With a saved entry, the key built from its text is copied in, falling back to the
            // default when no hotkey can be created; without one, only a command that was
            // overridden and is not read-only is put back to its default.
            if (customHotkey == null)
            {
                if (command.IsHotkeyOverridden && !command.IsHotkeyReadOnly)
                {
                    // Copies into the command's existing hotkey object rather than replacing it,
                    // so holders of command.Hotkey keep the same object.
                    command.DefaultHotkey?.CopyTo(hotkey, false);
                }
            }
            else
            {
                (CreateHotkey(customHotkey.Hotkey) ?? command.DefaultHotkey)?.CopyTo(hotkey, false);
            }
        }

        // The refresh is not awaited; HandleFaulted receives the task along with the
        // CommandManager log aspect.
        ForceRequery().HandleFaulted(LogAspect.CommandManager);
    }

}
