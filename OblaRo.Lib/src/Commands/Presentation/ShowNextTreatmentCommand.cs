/*
 * Steps a presentation to the next saved annotation relative to the active media record. When the
 * active record is an L2 with children, its first child is shown. When the record sits under an
 * L3, the L3's siblings are loaded into a cloned L2, and the one after the current L3 is shown,
 * wrapping to the first. Designation records are excluded, and a successful move is shown and
 * pushed as an undo action.
 */
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;
using OblaRo.Data;

namespace OblaRo.Commands.Presentation
{
    public interface IShowNextTreatmentCommand : ICommand<IPresentationViewModel> { }

    /// <summary>
    /// Loads and shows the next sibling annotation of the current annotation
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IShowNextTreatmentCommand))]
    public class ShowNextTreatmentCommand : PresentationViewModelCommandBase, IShowNextTreatmentCommand
    {
        #region Constructors

        public ShowNextTreatmentCommand(ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Show Next Saved Annotation";
            DisplayNameMultiLine = "Show Next" + Str.Nl + "Saved Annotation";
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Availability mirrors the two execution branches: an L2 needs at least one child, and any
        /// other record needs an L3 ancestor whose parent has children. A missing L3 or parent
        /// makes the lifted comparison false.
        /// </summary>
        protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
        {
            IMediaRecord activeMediaRecord = GetActiveMediaRecord(viewModel).MediaRecord;
            if (activeMediaRecord is Designation)
            {
                return false;
            }

            if (activeMediaRecord is IL2Media l2)
            {
                return l2.ChildCount > 0;
            }

            if (activeMediaRecord == null)
            {
                return false;
            }

            IL3Media l3 = activeMediaRecord.FindL3Media();
            return l3?.Parent?.ChildCount > 0;
        }

        protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
        {
            IMediaRecord active = GetActiveMediaRecord(viewModel).MediaRecord;

            IChildRecord next = null;
            if (active is IL2Media activeL2 && activeL2.ChildCount > 0)
            {
                // The lookup runs on a cloned L2 whose parent is set to a cloned L1, instead of
                // on the records the view holds.
                IL1Media l1 = (IL1Media)activeL2.Parent.Clone(true);
                activeL2 = (IL2Media)activeL2.Clone(true);
                activeL2.Parent = l1;

                // Only the first child is requested, so starting from an L2 the command always
                // lands on its first annotation.
                next = await caseContext.Repository.Read(r => activeL2.GetChildAt(0, r));
            }
            else
            {
                IL3Media activeL3 = active?.FindL3Media();
                if (activeL3 != null)
                {
                    // The children are loaded into this cloned L2, not into the L3's own parent,
                    // and the sibling index below is taken from the clone.
                    activeL2 = (IL2Media)activeL3.Parent.Clone(true);
                    activeL2.Parent = (IL1Media)activeL3.Parent.Parent.Clone(true);

                    await caseContext.Repository.Read(r =>
                            r.LoadChildren(activeL2.AsReadOnlyArrayOf())
                    );

                    if (activeL3.Parent?.ChildCount == 1)
                    {
                        // L2 containing the L3 has no L3 siblings, so use the L3
                        // itself.
                        next = activeL3;
                    }
                    else
                    {
                        // L2 containing the L3 has L3 siblings, so grab the next
                        // one.
                        int nextIndex = activeL2.Children.ReadOnly.IndexOfEquivalent(activeL3) + 1;
                        // Wraps past the end: with three siblings and the active L3 at index 2,
                        // nextIndex becomes 3, which is not below ChildCount, so the sibling at
                        // index 0 is shown.
                        if (nextIndex >= activeL2.ChildCount)
                        {
                            nextIndex = 0;
                        }

                        next = activeL2.Children[nextIndex] as IChildRecord;
                    }
                }
            }

            // If no next record was found, or it is not media, nothing is shown, yet the command
            // still reports Completed.
            if (next is IMediaRecord nextMedia)
            {
                CanvasChange change = await ShowMedia(next as IMediaRecord, viewModel);
                viewModel?.AddUndoAction(change, new UserAction($"Show Next Saved Annotation '{nextMedia.Barcode}'"));
            }

            return CommandResult.Completed;
        }

        #endregion
    }
}
