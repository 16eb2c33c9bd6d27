/*
 * Steps back one item in the presentation by one of three paths: the scrolling-text scene group, a
 * scene on a script canvas, or the previous sibling of the active L2 media. CanExecuteOverride
 * runs the same checks in the same order but does not read the repository, and uses DisplayOrder >
 * 1 as its test. ExecuteOverride asks the repository for siblings instead. Scene steps are handed
 * to the ShowPreviousScene command, and media steps are shown and recorded for undo.
 */
using OblaRo.Extensions;
using OblaRo.ViewModels.Presentation;
using OblaRo.Services;
using OblaRo.Threading;
using ICommandContext = OblaRo.Services.ICommandContext;
using ICaseContext = OblaRo.Services.ICaseContext;
using OblaRo.Drawing.Animation;
using OblaRo.Models;
using OblaRo.Drawing;
using DesignationScene = OblaRo.Models.DesignationScene;
using MediaScene = OblaRo.Models.MediaScene;
using OblaRo.Data;
using OblaRo.Transcripts;

namespace OblaRo.Commands.Presentation;

public interface IShowPreviousL2MediaCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowPreviousL2MediaCommand))]
public class ShowPreviousL2MediaCommand : PresentationViewModelCommandBase, IShowPreviousL2MediaCommand
{
	public ShowPreviousL2MediaCommand(ITranscriptToolkit transcriptToolkit, ICommandContext commandContext) : base(commandContext)
	{
		DisplayName = "Show Previous";
		TranscriptToolkit = transcriptToolkit;

	}

	private ITranscriptToolkit TranscriptToolkit { get; }

	protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
	{
		// Scrolling text is checked first: when a previous scene exists, the command is enabled
		// whatever media is active.
		if (TryGetScrollingTextScenes(viewModel, out _, out _, out ISceneRecord? previousScene, out _) &&
			previousScene != null)
			return true;

		var recordset = GetActiveMediaRecord(viewModel);

		IL2Media? l2 = recordset.MediaRecord.FindL2Media();

		if (recordset.SceneRecord != null && viewModel?.Content?.ActiveCanvas is IScriptCanvas)
		{
			bool hasPreviousPage = recordset.MediaRecord.FindL2Media() is Page prevPage && prevPage.DisplayOrder > 1;
			// && binds tighter than ||, so !hasPreviousPage applies only to DesignationScene.
			// Media and timeline scenes always step by scene, and a designation scene does so only
			// when its page has DisplayOrder 1 or it is not a Page.
			if (recordset.SceneRecord is MediaScene || recordset.SceneRecord is TimelineScene || recordset.SceneRecord is DesignationScene && !hasPreviousPage)
			{
				return recordset.SceneRecord.DisplayOrder > 1;
			}
		}

		// Otherwise the command is enabled only when the L2 media is not first in display order. A
		// null L2 makes the lifted comparison false.
		return l2?.FindL2Media()?.DisplayOrder > 1;
	}

	protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
	{
		if (TryGetScrollingTextScenes(viewModel, out _, out _, out ISceneRecord? previousScene, out _) &&
			previousScene != null)
		{
			// The whole auto-advance group of the previous scene is read and published as
			// scrolling text.
			var scenes = await caseContext.Repository.Read(r => previousScene.GetAutoAdvanceGroup(r));
			await PublishScrollingText(scenes);
			return CommandResult.Completed;
		}

		var recordset = GetActiveMediaRecord(viewModel);

		IL2Media? record = recordset.MediaRecord.FindL2Media();

		if (recordset.SceneRecord != null &&
			viewModel?.Content?.ActiveCanvas is ScriptCanvas)
		{
			// Here the previous page is found with a repository sibling query, not with
			// DisplayOrder.
			bool hasPreviousPage = recordset.MediaRecord.FindL2Media() is Page page && await caseContext.Repository.Read(r => page.HasPreviousSibling(r));
			if (recordset.SceneRecord is MediaScene || recordset.SceneRecord is TimelineScene || recordset.SceneRecord is DesignationScene && !hasPreviousPage)
			{
				// Scene stepping is delegated to the ShowPreviousScene command.
				await CommandContext.CommandManager.Commands.Presentation.ShowPreviousScene.Execute(viewModel!);
				return CommandResult.Completed;
			}
		}

		if (record?.FindL2Media() is {} l2)
		{
			IChildRecord previousSibling = await caseContext.Repository.Read(r => l2.GetPreviousSibling(r));
			// When the sibling is not a media record, nothing is shown, but the result is still
			// Completed.
			if (previousSibling is IMediaRecord prevMedia)
			{
				CanvasChange canvasChange = await ShowMedia(prevMedia, viewModel);
				viewModel?.AddUndoAction(canvasChange, new UserAction($"Show Previous {prevMedia.MediaType.GetLabel()} '{prevMedia.Barcode}'"));
			}
		}

		return CommandResult.Completed;
	}
}
