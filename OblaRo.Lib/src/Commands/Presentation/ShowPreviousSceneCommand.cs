/*
 * Steps the presentation to the previous scene. A scrolling-text group is checked first. Otherwise
 * the active script canvas goes back or restarts its current scene, and the change is recorded for
 * undo. Any script canvas enables the command, even one with no earlier scene.
 */
using OblaRo.Transcripts;
using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;
using ICommandContext = OblaRo.Services.ICommandContext;
using ICaseContext = OblaRo.Services.ICaseContext;
using OblaRo.Drawing.Animation;
using OblaRo.Models;
using OblaRo.Drawing;
using OblaRo.Data;
using OblaRo.Services;

namespace OblaRo.Commands.Presentation;

public interface IShowPreviousSceneCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowPreviousSceneCommand))]
public class ShowPreviousSceneCommand : PresentationViewModelCommandBase, IShowPreviousSceneCommand
{
	public ShowPreviousSceneCommand(ITranscriptToolkit transcriptToolkit, ICommandContext commandContext) : base(commandContext)
	{
		DisplayName = "Show Previous Scene";
		TranscriptToolkit = transcriptToolkit;
	}

	private ITranscriptToolkit TranscriptToolkit { get; }

	protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext)
	{
		if (viewModel?.Content.ActiveCanvas is ScriptCanvas)
		{
			return true;
		}
		else
		{
			if (TryGetScrollingTextScenes(viewModel, out _, out _, out ISceneRecord? previousScene, out _) &&
				previousScene != null)
			{
				return true;
			}
		}
		return false;
	}

	protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext, IExecutionStatus status)
	{
		if (TryGetScrollingTextScenes(viewModel, out _, out _, out ISceneRecord? previousScene, out _) &&
			previousScene != null)
		{
			// The previous scene's auto-advance group is read and published as scrolling text, and
			// no undo entry is added.
			var scenes = await caseContext.Repository.Read(r => previousScene.GetAutoAdvanceGroup(r));
			await PublishScrollingText(scenes);
			return CommandResult.Completed;
		}

		ScriptCanvas? canvas = viewModel?.Content.ActiveCanvas as ScriptCanvas;
		if (canvas == null)
		{
			return CommandResult.Cancelled;
		}

		// The undo label reads CurrentScene after the await, so it names the scene shown after the
		// change.
		CanvasChange canvasChange = await canvas.ShowPreviousSceneOrRestartCurrent();
		viewModel?.AddUndoAction(canvasChange, new UserAction($"Show Previous '{canvas.CurrentScene?.Record.Barcode}'"));

		return CommandResult.Completed;
	}

}
