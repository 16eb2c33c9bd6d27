/*
 * Advances every active pane of a split-screen presentation by one step at the L2 level and
 * redisplays all panes together. In each pane, an L1 record is replaced by its first child, and
 * any other record by the next sibling of its L2 ancestor. The current record is kept when there
 * is nowhere to move. The new records are gathered under one repository read context and shown in
 * a single call that keeps the current split mode, and that one change becomes a single undo
 * action.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation
{
    public interface IShowNextL2MediaInAllPanesCommand : ICommand<IPresentationViewModel> { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowNextL2MediaInAllPanesCommand))]
    public class ShowNextL2MediaInAllPanesCommand : PresentationViewModelCommandBase, IShowNextL2MediaInAllPanesCommand
    {
        #region Constructors

        public ShowNextL2MediaInAllPanesCommand(ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Show Next in All Panes";
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Only split-screen layouts qualify. Panes are scanned in order: an L1 with children
        /// enables the command at once, while the first pane holding non-L1 media settles the
        /// answer from its L2's probable next sibling, so later panes are not examined. For
        /// example, panes [clip under an L2, L1 with children] give whatever the clip's sibling
        /// check returns.
        /// </summary>
        protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
        {
            if (viewModel == null)
            {
                return false;
            }

            if (viewModel.Content.MediaContainer.SplitScreenMode == SplitScreenMode.NotSplit)
            {
                return false;
            }

            foreach (MediaPane pane in viewModel.Content.MediaContainer.ActivePanes)
            {
                IMediaRecord mediaRecord = pane.ActiveMedia?.RecordSet.MediaRecord;
                if (mediaRecord is IL1Media l1Media)
                {
                    if (l1Media.ChildCount > 0)
                    {
                        return true;
                    }
                }
                else if (mediaRecord != null)
                {
                    IL2Media l2Media = mediaRecord.FindL2Media();
                    return MediaRecord.HasNextSiblingProbably(l2Media);
                }
            }

            return false;
        }

        protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
        {
            Guard.IsNotNull(viewModel, nameof(viewModel));

            SplitScreenMode currentSplitScreenMode = viewModel.Content.MediaContainer.SplitScreenMode;
            if (currentSplitScreenMode == SplitScreenMode.NotSplit)
            {
                return CommandResult.Cancelled;
            }

            IReadOnlyArray<MediaPane> activePanes = viewModel.Content.MediaContainer.ActivePanes;
            List<IMediaRecord> mediaRecords = new List<IMediaRecord>();
            bool hasAnyPrimaryMedia = false;

            // One read context serves every pane's child and sibling lookups and is disposed
            // before the panes are redrawn.
            using (IRepositoryReadContext repo = await caseContext.Repository.OpenRead())
            {
                foreach (MediaPane pane in activePanes)
                {
                    IMediaRecord mediaRecord = pane.ActiveMedia?.RecordSet.MediaRecord;
                    if (mediaRecord is IL1Media l1Media)
                    {
                        if (l1Media.ChildCount > 0)
                        {
                            IChildRecord child = await l1Media.GetChildAt(0, repo);
                            // If the first child is not a media record, the L1 itself is kept.
                            // An L1 with no children, or media with no L2, keeps its place too,
                            // so the list lines up with the panes.
                            mediaRecords.Add(child as IMediaRecord ?? l1Media);
                            hasAnyPrimaryMedia = true;
                        }
                        else
                        {
                            mediaRecords.Add(l1Media);
                        }
                    }
                    else if (mediaRecord != null)
                    {
                        // For media at or below the L2 level the step is taken at the L2, so the
                        // L2's next sibling is shown rather than a sibling of the pane's own
                        // record.
                        IL2Media l2Media = mediaRecord.FindL2Media();
                        if (l2Media != null)
                        {
                            IChildRecord next = await l2Media.GetNextSibling(repo);
                            mediaRecords.Add(next as IMediaRecord ?? mediaRecord);
                            hasAnyPrimaryMedia = true;
                        }
                        else
                        {
                            mediaRecords.Add(mediaRecord);
                        }
                    }
                }
            }

            // The flag is set only when some pane had an L1 with children or an L2 to step from;
            // if none did, nothing would change on screen, so the command cancels without
            // redrawing or adding an undo entry.
            if (!hasAnyPrimaryMedia)
            {
                return CommandResult.Cancelled;
            }

            // Passing the current mode keeps the same split layout; records go in pane order, and
            // panes with no active media add nothing to the list.
            CanvasChange change = await viewModel.Content.ShowMediaSplitScreen(
                mediaRecords.AsReadOnlyArray(),
                currentSplitScreenMode);

            // The change is recorded against this command, so one undo restores all panes at once.
            viewModel.AddUndoAction(change, this);

            return CommandResult.Completed;
        }

        #endregion
    }
}
