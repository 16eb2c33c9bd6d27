/*
 * Erases every annotation on the annotatable drawings of the active pane in one step that is
 * registered as a single undo entry. The command is available whenever media is loaded. Execution
 * builds one canvas change per drawing, clears that drawing's children, and then hands all the
 * changes to the view model together.
 */
namespace OblaRo.Commands.Annotations
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using OblaRo.Collections;
    using OblaRo.Commands.Presentation;
    using OblaRo.Drawing;
    using OblaRo.Drawing.Annotations;
    using OblaRo.Services;
    using OblaRo.Threading;
    using OblaRo.ViewModels.Presentation;

    public interface IEraseAllCommand : ICommand<IPresentationViewModel> { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IEraseAllCommand))]
    public class EraseAllCommand : PresentationViewModelCommandBase, IEraseAllCommand
    {
        public EraseAllCommand(ICommandContext commandContext) : base(commandContext)
        {
            this.DisplayName = "Erase All";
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

            // A null view model or a missing active pane falls back to an empty list, so the loop
            // does nothing.
            var children = viewModel?.Content.ActivePane?.Children.AnnotatableDescendants ??
                           ReadOnlyArray<AnnotatedDrawing>.Empty;

            var changes = new List<CanvasChange>();

            foreach (var child in children)
            {
                // The removed list is read before the Clear call below, since once the children
                // are cleared there is nothing left to record.
                changes.Add(
                    CanvasChange.Create(
                        addedChildren: null,
                        removedChildren: child.Children.OfType<Annotation>().ToReadOnly<CanvasDrawing>(),
                        parent: child));
                child.Children.Clear();
            }

            // With no active pane the change list is empty, yet an undo entry is still added when
            // the view model is present.
            viewModel?.AddUndoAction(CanvasChange.Create(changes), this);

            return Task.FromResult(CommandResult.Completed);
        }
    }
}
