/*
 * Moves a presentation to its next scene, either by publishing the auto-advance group of the next
 * scrolling-text scene or by stepping the active script canvas forward. Availability and execution
 * check the two paths in opposite order: availability looks at the script canvas first, while
 * execution tries scrolling text first and falls back to the canvas only when there is no next
 * scrolling-text scene.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation
{
    public interface IShowNextSceneCommand : ICommand<IPresentationViewModel> { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowNextSceneCommand))]
    public class ShowNextSceneCommand : PresentationViewModelCommandBase, IShowNextSceneCommand
    {
        #region Constructors

        public ShowNextSceneCommand(ITranscriptToolkit transcriptToolkit, ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Show Next Scene";
            TranscriptToolkit = transcriptToolkit;
        }

        #endregion

        #region Protected Methods

        protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
        {
            if (viewModel?.Content.ActiveCanvas is IScriptCanvas)
            {
                return true;
            }

            // Only a non-null next scene counts here; the other out values are not needed.
            if (TryGetScrollingTextScenes(viewModel, out _, out _, out _, out ISceneRecord nextScene) &&
                nextScene != null)
            {
                return true;
            }

            return false;
        }

        protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
        {
            if (TryGetScrollingTextScenes(viewModel, out _, out _, out _, out ISceneRecord nextScene) &&
                nextScene != null)
            {
                // The whole auto-advance group of the next scene is read inside one repository
                // read and published together, rather than that single scene.
                List<ISceneRecord> scenesInGroup = await caseContext.Repository.Read(r => nextScene.GetAutoAdvanceGroup(r));
                await PublishScrollingText(scenesInGroup);
                return CommandResult.Completed;
            }

            if (viewModel?.Content.ActiveCanvas is not IScriptCanvas canvas)
            {
                return CommandResult.Cancelled;
            }

            // The undo label reads CurrentScene after ShowNextScene has completed, so it names the
            // scene just shown.
            CanvasChange change = await canvas.ShowNextScene();
            viewModel.AddUndoAction(change, new UserAction($"Show Next '{canvas.CurrentScene?.Record.Barcode}'"));
            return CommandResult.Completed;
        }

        #endregion

        #region Private Properties

        private ITranscriptToolkit TranscriptToolkit { get; }

        #endregion
    }
}
