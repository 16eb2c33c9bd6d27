/*
 * Cycles backwards through the L3 children of an L2 media record, labelled saved annotations. From
 * an L2 record it jumps to the last child. From an L3 record it moves to the previous sibling and
 * wraps to the last. CanExecuteOverride excludes Designation records, and the chosen record is
 * shown and recorded for undo.
 */
using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;
using ICommandContext = OblaRo.Services.ICommandContext;
using ICaseContext = OblaRo.Services.ICaseContext;
using OblaRo.Models;
using OblaRo.Drawing;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Collections;

namespace OblaRo.Commands.Presentation;

public interface IShowPreviousTreatmentCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowPreviousTreatmentCommand))]
public class ShowPreviousTreatmentCommand : PresentationViewModelCommandBase, IShowPreviousTreatmentCommand
{
	public ShowPreviousTreatmentCommand(ICommandContext commandContext) : base(commandContext)
	{
		DisplayName = "Show Previous Saved Annotation";
		DisplayNameMultiLine = "Show Previous" + Str.Nl + "Saved Annotation";
	}


	protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
	{
		IMediaRecord? media = GetActiveMediaRecord(viewModel).MediaRecord;

		if (media is Designation)
		{
			return false;
		}

		// An L2 record is tested on its own child count. Otherwise the L3 ancestor's parent is
		// checked, and a null anywhere in that chain disables the command.
		if (media is IL2Media l2)
		{
			return l2.ChildCount > 0;
		}

		return media?.FindL3Media()?.Parent?.ChildCount > 0;
	}

	protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
	{
		IMediaRecord? mediaRecord = GetActiveMediaRecord(viewModel).MediaRecord;

		IChildRecord? prevMedia = null;
		if (mediaRecord is IL2Media l2 && l2.ChildCount > 0)
		{
			// The parent and the L2 record are cloned, and the cloned L2 is linked to the cloned
			// L1 before the child is read through it.
			IL1Media? l1 = (IL1Media)l2.Parent.Clone(true);
			l2 = (IL2Media)l2.Clone(true);
			l2.Parent = l1;
			// Index ChildCount - 1 picks the last child: with 4 children, index 3.
			prevMedia = await caseContext.Repository.Read(r => l2.GetChildAt(l2.ChildCount - 1, r));
		}
		else
		{
			IL3Media? l3 = mediaRecord?.FindL3Media();
			if (l3 != null)
			{
				l2 = (IL2Media)l3.Parent.Clone(true);
				l2.Parent = (IL1Media)l3.Parent.Parent.Clone(true);

				// The children of the cloned L2 are loaded before ChildCount and Children are read
				// below.
				await caseContext.Repository.Read(r => r.LoadChildren(l2.AsReadOnlyArrayOf<IL2Media>()));

				if (l2.ChildCount == 1)
				{
					// With a single child, the current annotation is shown again.
					prevMedia = l3;
				}
				else
				{
					// An L3 at index 0 gives -1, and one not found (-1) gives -2; both wrap to the
					// last child. With 3 children and the active one at 2, index 1 is chosen.
					int prevIndex = l2.Children.ReadOnly.IndexOfEquivalent(l3) - 1;
					if (prevIndex < 0)
					{
						prevIndex = l2.ChildCount - 1;
					}
					prevMedia = l2.Children[prevIndex] as IChildRecord;
				}
			}
		}
		// A result that is not a media record, including null, shows nothing and still returns
		// Completed.
		if (prevMedia is IMediaRecord prevMediaRecord)
		{
			CanvasChange canvasChange = await ShowMedia(prevMedia as IMediaRecord, viewModel);
			viewModel?.AddUndoAction(canvasChange, new UserAction($"Show Previous Saved Annotation '{prevMediaRecord.Barcode}'"));
		}

		return CommandResult.Completed;
	}
}
