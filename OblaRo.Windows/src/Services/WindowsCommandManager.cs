/*
 * Sets up the WPF side of the application's command handling and is registered as the singleton
 * ICommandManager. The constructor passes its dependencies to the base class and publishes itself
 * through the static Instance. Initialize hooks WPF's RequerySuggested event, assigns the built-in
 * default hotkeys, subscribes to changes in the user's custom hotkey settings and then runs the
 * base initialization. When custom hotkeys change, every command's hotkey is overwritten or reset,
 * and ForceRequery refreshes binding targets on the UI dispatcher so the UI shows the new state.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Windows.Commands;
using OblaRo.Windows.Extensions;
using OblaRo.Windows.Views.Designations;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Windows.Services
{
	[ServiceRegistration(ServiceInstanceScope.Singleton, typeof(ICommandManager))]
	public class WindowsCommandManager : CommandManager
	{
		#region Properties

		/// <summary>
		/// Set by every constructor call, so if more than one instance is ever built, the last one
		/// constructed wins. The static reference also keeps the object alive for WPF's
		/// RequerySuggested subscription.
		/// </summary>
		public static WindowsCommandManager Instance { get; private set; }

		#endregion

		#region Constructors

		public WindowsCommandManager(
			Lazy<ICommands> commands,
			Func<IHotkey> hotkeyFactory,
			Func<string, IHotkey> stringHotkeyFactory,
			Lazy<ICommandContext> commandContext,
			Lazy<IOblaRoContext> oblaRoContext) : base(commands, hotkeyFactory, stringHotkeyFactory, commandContext, oblaRoContext)
		{
			// Assigned in the constructor rather than in Initialize, so Instance is usable as soon
			// as the container has built the object, even before Initialize runs.
			Instance = this;
		}

		#endregion

		#region Methods

		/// <summary>
		/// RegisterHotkeys runs before BindHotkeySettings, so the defaults are in place before any
		/// custom hotkey can be copied over them. Subscribing does not apply entries already stored
		/// in CustomHotkeys; they are applied only when that collection raises ItemsChanged.
		/// </summary>
		public override Task Initialize()
		{
			// WPF holds only a weak reference to RequerySuggested handlers. This subscription
			// therefore stays alive only as long as this object does.
			System.Windows.Input.CommandManager.RequerySuggested += HandleWpfRequerySuggested;
			RegisterHotkeys();
			BindHotkeySettings();

			return base.Initialize();
		}

		/// <summary>
		/// Marshals the refresh onto the UI thread with Dispatcher.InvokeAsync and returns the
		/// operation's Task, so callers can await or log the refresh after it has actually run.
		/// Application.Current must exist when this is called.
		/// </summary>
		protected override Task ForceRequery()
		{
			var application = System.Windows.Application.Current;

			return application.Dispatcher.InvokeAsync(() =>
			{
				application.UpdateBindingTargets();

				// The transcript-specific refresh happens only when the last focused view model is
				// a transcript viewer. Otherwise only the application-wide refresh above runs.
				if (CommandContext.NavigationService.TryGetLastFocused<ITranscriptViewerViewModel>(out var transcriptViewer))
				{
					// Raising PropertyChanged for HasPause makes any binding to that property
					// re-read it. Lines that do not implement ISender, or that have no
					// subscribers, are skipped by the null-conditional operators.
					foreach (var transcriptLine in transcriptViewer.TranscriptLines)
					{
						(transcriptLine as ISender)?.PropertyChanged?.Invoke(transcriptLine, new PropertyChangedEventArgs(nameof(transcriptLine.HasPause)));
					}

					// The grid is refreshed after the per-line notifications, so its binding
					// targets pick up the new HasPause values in the same dispatcher pass.
					var view = transcriptViewer.PlatformView as TranscriptViewerView;
					
					view.TranscriptGrid.UpdateBindingTargets();
				}
				
			}).Task;
		}
		
		#endregion

		#region RegisterHotkeys

		/// <summary>
		/// Assigns the built-in default key strings per command group. Several strings are shared
		/// by more than one command: Ctrl+S, Space, Esc, Del, "→", Ctrl+F and Ctrl+U each appear
		/// twice or more. A key is therefore not unique to one command.
		/// </summary>
		private void RegisterHotkeys()
		{
			// Commands here is the IWindowsCommands cast defined under Helpers. The three locals
			// are its command groups.
			var commands = this.Commands;
			var annotations = commands.Annotations;
			var designations = commands.Designations;
			var presentation = commands.Presentation;

			// Global
			commands.DeleteRecords.TrySetHotkey("Shift+Del");
			commands.EditRecords.TrySetHotkey("F2");
			commands.Exit.TrySetHotkey("Alt+F4");
			commands.NewCase.TrySetHotkey("Ctrl+N");
			commands.OpenCase.TrySetHotkey("Ctrl+O");
			commands.OpenLastCase.TrySetHotkey("Ctrl+L");
			// Commands that get no default key are still marked as not read-only, so users can
			// assign one through custom hotkeys.
			commands.OptimizeMedia.IsHotkeyReadOnly = false;
			commands.Print.TrySetHotkey("Ctrl+P");
			commands.RefreshCase.TrySetHotkey("F9");
			commands.SearchMediaBar.TrySetHotkey("Ctrl+F");
			commands.ShowLogView.TrySetHotkey("F12");
			commands.ShowPropertiesView.TrySetHotkey("F4");
			commands.ShowDashboardView.TrySetHotkey("F6");
			commands.ShowDesignationEditorView.TrySetHotkey("F7");
			commands.ShowViewerView.TrySetHotkey("F8");
			commands.ShowDesignationsSidebar.TrySetHotkey("Alt+1");
			commands.ShowMediaScriptsSidebar.TrySetHotkey("Alt+2");
			commands.ShowNotebooksSidebar.TrySetHotkey("Alt+3");
			commands.ShowDesignationsSidebarWithSelected.TrySetHotkey("Alt+Shift+1");
			commands.ShowMediaScriptsSidebarWithSelected.TrySetHotkey("Alt+Shift+2");
			commands.ShowNotebooksSidebarWithSelected.TrySetHotkey("Alt+Shift+3");
			commands.ShowMonkeyView.TrySetHotkey("Ctrl+Alt+Shift+F10");
			commands.RemoveBatesNumbers.IsHotkeyReadOnly = false;
			commands.RenumberIds.IsHotkeyReadOnly = false;
			commands.ResetSettings.IsHotkeyReadOnly = false;
			commands.VideoExport.IsHotkeyReadOnly = false;
			commands.ShowDatabaseTools.IsHotkeyReadOnly = false;
			commands.ShowDesignationsWizardView.IsHotkeyReadOnly = false;
			commands.ShowTranscriptSyncherView.IsHotkeyReadOnly = false;
			commands.HideDashboardView.IsHotkeyReadOnly = false;
			commands.AddBatesNumbers.IsHotkeyReadOnly = false;
			commands.ClearRecentCases.IsHotkeyReadOnly = false;
			commands.DeskewPages.IsHotkeyReadOnly = false;
			commands.EditHighlighters.IsHotkeyReadOnly = false;
			commands.ImageExport.IsHotkeyReadOnly = false;
			commands.RemapMediaFiles.IsHotkeyReadOnly = false;
			commands.ShowTimelineScriptsSidebar.IsHotkeyReadOnly = false;
			commands.ShowTimelineScriptsSidebarWithSelected.IsHotkeyReadOnly = false;
			commands.ShowPreferencesView.IsHotkeyReadOnly = false;
			
			// Force read-only hotkeys
			commands.ShowMonkeyView.IsHotkeyReadOnly = true;
			// These read-only flags are set after the TrySetHotkey calls above, so Exit and
			// ShowMonkeyView receive their defaults first and are then locked. In
			// HandleCustomHotkeysChanged, the read-only flag stops a command from being reset when
			// it has no custom entry.
			commands.Exit.IsHotkeyReadOnly = true;

			// Designations
			commands.CollapseAllTreeNodes.TrySetHotkey("Ctrl+F9");
			designations.AddDesignation.TrySetHotkey("Ctrl+S");
			designations.PreviewTunePosition.TrySetHotkey("Ctrl+Space");
			designations.SaveTunePosition.TrySetHotkey("Enter");
			designations.SaveTunePositionAndSelectNext.TrySetHotkey("Ctrl+Enter");
			designations.ClearLinkedMedia.TrySetHotkey("Ctrl+F");
			designations.ToggleScrollingText.TrySetHotkey("T");
			designations.ToggleVideo.TrySetHotkey("Shift+V");

			// Viewer
			presentation.BlankScreen.TrySetHotkey("B");
			presentation.StopPresenting.TrySetHotkey("Esc");
			presentation.StartPresenting.TrySetHotkey("Ctrl+F5");
			presentation.Publish.TrySetHotkey("F5");
			presentation.PublishFull.TrySetHotkey("Ctrl+Shift+F5");
			presentation.ReversePublish.TrySetHotkey("Alt+F5");
			presentation.PublishOnAir.TrySetHotkey("Shift+F5");
			presentation.ToggleStatus.TrySetHotkey("Shift+B");
			presentation.ToggleToolbar.TrySetHotkey("Ctrl+T");
			presentation.ToggleOnAir.TrySetHotkey("Alt+M");
			presentation.Pause.TrySetHotkey("Space");
			// Play and Pause share Space, and Play2 and Pause2 share V, so each key pair appears
			// to toggle playback.
			presentation.Play.TrySetHotkey("Space");
			presentation.Pause2.TrySetHotkey("V");
			presentation.Play2.TrySetHotkey("V");
			presentation.StepForwardMedium.TrySetHotkey("Ctrl+→");
			presentation.StepBackwardMedium.TrySetHotkey("Ctrl+←");
			presentation.StepForwardLarge.TrySetHotkey("Alt+→");
			presentation.StepBackwardLarge.TrySetHotkey("Alt+←");
			presentation.FrameStepForward.TrySetHotkey("→");
			presentation.FrameStepBackward.TrySetHotkey("←");
			presentation.FrameStepForward2.TrySetHotkey("Shift+→");
			presentation.FrameStepBackward2.TrySetHotkey("Shift+←");
			presentation.CueStepForward.TrySetHotkey("Ctrl+PgDn");
			presentation.CueStepBackward.TrySetHotkey("Ctrl+PgUp");
			presentation.CropZoomTool.TrySetHotkey("Shift+Z");
			presentation.NudgeLeft.TrySetHotkey("Shift+[");
			presentation.NudgeRight.TrySetHotkey("Shift+]");
			presentation.PanTool.TrySetHotkey("S");
			presentation.RotateLeft.TrySetHotkey("[");
			presentation.RotateRight.TrySetHotkey("]");
			presentation.ZoomFullHeight.TrySetHotkey("F");
			presentation.ZoomFullWidthAtTop.TrySetHotkey("W");
			presentation.ZoomFullWidthAtBottom.TrySetHotkey("Shift+W");
			presentation.ZoomTool.TrySetHotkey("Z");
			// The verbatim @"\" and the escaped "\\" in the Ctrl variant below both denote a
			// single backslash.
			presentation.LayoutSplitHorizontal.TrySetHotkey(@"\");
			presentation.LayoutSplitVertical.TrySetHotkey("/");
			presentation.LayoutSplitHorizontalWithNextPage.TrySetHotkey("Ctrl+\\");
			presentation.LayoutSplitVerticalWithNextPage.TrySetHotkey("Ctrl+/");
			presentation.LayoutSplitSwap.TrySetHotkey("Alt+/");
			presentation.LayoutSplitSwap2.TrySetHotkey(@"Alt+\");
			presentation.ScrollDown.TrySetHotkey("PgDn");
			presentation.ScrollUp.TrySetHotkey("PgUp");
			presentation.ClearViewer.TrySetHotkey("Esc");
			presentation.CacheRecord.TrySetHotkey("Alt+X");
			presentation.SaveClip.TrySetHotkey("Ctrl+S");
			presentation.SaveTreatment.TrySetHotkey("Ctrl+S");
			presentation.SaveTreatment2.TrySetHotkey("M");
			presentation.SelectNextPane.TrySetHotkey("Tab");
			presentation.SelectNextPane2.TrySetHotkey("=");
			presentation.ShowFirstL2Media.TrySetHotkey("Home");
			presentation.ShowLastL2Media.TrySetHotkey("End");
			presentation.ShowNextL1Media.TrySetHotkey("Shift+.");
			presentation.ShowNextL2Media.TrySetHotkey("→");
			presentation.ShowNextL2Media2.TrySetHotkey(".");
			presentation.ShowNextL2MediaInAllPanes.TrySetHotkey("Ctrl+→");
			presentation.ShowPreviousL1Media.TrySetHotkey("Shift+,");
			presentation.ShowPreviousL2Media.TrySetHotkey("←");
			presentation.ShowPreviousL2Media2.TrySetHotkey(",");
			presentation.ShowPreviousL2MediaInAllPanes.TrySetHotkey("Ctrl+←");
			presentation.ShowPreviousTreatment.TrySetHotkey("↑");
			presentation.ShowNextTreatment.TrySetHotkey("↓");
			presentation.ShowPreviousScene.TrySetHotkey("Alt+←");
			presentation.ShowNextScene.TrySetHotkey("Alt+→");
			presentation.ShowPreviousHistory.TrySetHotkey("Ctrl+Shift+,");
			presentation.ShowNextHistory.TrySetHotkey("Ctrl+Shift+.");
			presentation.SelectPreviousPane.TrySetHotkey("Shift+Tab");
			presentation.ShowRecord.TrySetHotkey("X");
			presentation.UpdateTreatment.TrySetHotkey("Ctrl+U");
			presentation.UpdateClip.TrySetHotkey("Ctrl+U");
			presentation.AddToTargetNotebook.TrySetHotkey("Ctrl+B");
			presentation.AddL1MediaToTargetNotebook.TrySetHotkey("Alt+B");
			presentation.CopyCanvasAsImage.TrySetHotkey("Ctrl+Alt+C");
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

			// Annotations
			annotations.ArrowTool.TrySetHotkey("Shift+A");
			annotations.CalloutTool.TrySetHotkey("C");
			annotations.ColorPreset0.TrySetHotkey("Shift+0");
			annotations.ColorPreset1.TrySetHotkey("Shift+1");
			annotations.ColorPreset2.TrySetHotkey("Shift+2");
			annotations.ColorPreset3.TrySetHotkey("Shift+3");
			annotations.ColorPreset4.TrySetHotkey("Shift+4");
			annotations.ColorPreset5.TrySetHotkey("Shift+5");
			annotations.ColorPreset6.TrySetHotkey("Shift+6");
			annotations.ColorPreset7.TrySetHotkey("Shift+7");
			annotations.ColorPreset8.TrySetHotkey("Shift+8");
			annotations.ColorPreset9.TrySetHotkey("Shift+9");
			annotations.DrawingTool.TrySetHotkey("D");
			annotations.EllipseTool.TrySetHotkey("Shift+C");
			annotations.EraseAll.TrySetHotkey("E");
			annotations.EraseBack.TrySetHotkey("Ctrl+E");
			annotations.EraseBack2.TrySetHotkey("Del");
			annotations.EraseSelected.TrySetHotkey("Del");
			annotations.FilledEllipseTool.TrySetHotkey("Ctrl+Shift+C");
			annotations.FilledPolygonTool.TrySetHotkey("Ctrl+Shift+H");
			annotations.FilledRectangleTool.TrySetHotkey("Ctrl+Shift+S");
			annotations.FreehandTool.TrySetHotkey("Shift+F");
			annotations.HighlightTool.TrySetHotkey("H");
			annotations.InvertTool.TrySetHotkey("I");
			annotations.LineTool.TrySetHotkey("Shift+L");
			annotations.PolygonTool.TrySetHotkey("Shift+H");
			annotations.RectangleTool.TrySetHotkey("Shift+S");
			annotations.RedactTool.TrySetHotkey("R");
			annotations.SelectTool.TrySetHotkey("A");
			annotations.TextTool.TrySetHotkey("Shift+T");
		}
		
		#endregion
		#region BindHotkeySettings

		/// <summary>
		/// The handler is attached to the settings collection's ItemsChanged event. Every add,
		/// remove or change there re-applies all custom hotkeys.
		/// </summary>
		private void BindHotkeySettings()
		{
			OblaRoContext.AppSettings.CustomHotkeys.ItemsChanged += HandleCustomHotkeysChanged;
		}

		/// <summary>
		/// Walks every command and looks up a matching custom entry by CommandName with a linear
		/// search. The cost grows with commands × entries, and when entries are duplicated, the
		/// first one wins.
		/// </summary>
		private void HandleCustomHotkeysChanged(object sender, EventArgs e)
		{
			var customHotkeys = OblaRoContext.AppSettings.CustomHotkeys.ReadOnly;
			var all = Commands.All;
			
			foreach (var command in all)
			{
				var customHotkey = customHotkeys.FirstOrDefault(h => h.Command == command.CommandName);

				if (customHotkey == null)
				{
					// With no custom entry, only an overridden, editable hotkey is reverted. A
					// read-only command keeps whatever hotkey it currently has.
					if (command.IsHotkeyOverridden && command.IsHotkeyReadOnly == false)
					{
						command.ResetHotkey();
					}
				}
				else
				{
					// If CreateHotkey returns null for the stored string, the command's default is
					// used instead. For example, an entry for Print with a string that yields null
					// restores Print to its Ctrl+P default.
					var hotkey = CreateHotkey(customHotkey.Hotkey) ?? command.DefaultHotkey;
					
					// Copies into the command's existing Hotkey object rather than replacing it,
					// so anything already holding command.Hotkey sees the new key.
					hotkey.CopyTo(command.Hotkey, false);
				}
			}
			
			// The refresh is started without awaiting. Any fault from the dispatcher task is
			// routed to HandleFaulted under the CommandManager log aspect instead of being thrown
			// here.
			ForceRequery().HandleFaulted(LogAspect.CommandManager);
		}
		
		#endregion
		
		#region Events

		private void HandleWpfRequerySuggested(object sender, EventArgs e)
		{
			// Let WPF use normal logic to requery
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Hides the base property with a direct cast. It throws InvalidCastException if the base
		/// commands object does not implement IWindowsCommands.
		/// </summary>
		protected new Commands.IWindowsCommands Commands => (Commands.IWindowsCommands) base.Commands;

		/// <summary>
		/// The same cast assumption applies to the context, which must implement
		/// IWindowsOblaRoContext.
		/// </summary>
		protected new IWindowsOblaRoContext OblaRoContext => (IWindowsOblaRoContext) base.OblaRoContext;

		#endregion
	}
}
