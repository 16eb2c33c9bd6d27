/*
 * Removes the annotation with the largest Id from the active pane and registers it for undo. The
 * availability check only requires loaded media, so execution still reports Cancelled when the
 * pane holds no annotations.
 */
using OblaRo.Drawing;

namespace OblaRo.Commands.Annotations
{
    using System.Linq;
    using System.Threading.Tasks;

    using OblaRo.Collections;
    using OblaRo.Commands.Presentation;
    using OblaRo.Drawing.Annotations;
    using OblaRo.Services;
    using OblaRo.Threading;
    using OblaRo.ViewModels.Presentation;


    public interface IEraseBackCommand : ICommand<IPresentationViewModel> { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IEraseBackCommand))]
    public class EraseBackCommand : PresentationViewModelCommandBase, IEraseBackCommand
    {
        public EraseBackCommand(ICommandContext commandContext) : base(commandContext)
        {
            this.DisplayName = "Erase Last Annotation";
            this.Category = CommandCategory.Annotation;
        }

        protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
        {
            if (viewModel == null)
            {
                return false;
            }

            return viewModel.IsMediaLoaded;
        }

        protected override Task<CommandResult> ExecuteOverride(
            IPresentationViewModel viewModel,
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            var annotations = viewModel?.Content?.ActivePane?.Children.DescendantAnnotations;
            if (annotations == null || 
                annotations.Count == 0)
            {
                return Task.FromResult(CommandResult.Cancelled);
            }

            // Sorting by Id in descending order picks the largest: for Ids 3, 7 and 5, the
            // annotation with Id 7 is erased.
            var annotation =
                annotations.OrderByDescending(a => a.Id)
                           .FirstOrDefault();

            if (annotation != null)
            {
                var drawing = annotation.Parent;

                // An annotation without a parent is left in place, but the command still reports
                // Completed.
                if (drawing != null)
                {
                    drawing.Children.Remove(annotation);
                    // Removal happens first, then the annotation and the drawing it came from are
                    // handed to the undo stack as a pair.
                    viewModel.AddUndoAction(annotation, drawing);
                }
            }

            return Task.FromResult(CommandResult.Completed);
        }
    }
}
