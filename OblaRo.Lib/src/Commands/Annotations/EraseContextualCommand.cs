/*
 * Erases the annotations behind the current contextual content. Each item is resolved to an
 * annotation, removed from its parent and recorded as a canvas change. A single erased annotation
 * becomes an annotation-and-parent undo entry, while any other count is bundled into one combined
 * entry.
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

    public interface IEraseContextualCommand : ICommand<IPresentationViewModel> { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IEraseContextualCommand))]
    public class EraseContextualCommand : PresentationViewModelCommandBase, IEraseContextualCommand
    {
        public EraseContextualCommand(ICommandContext commandContext) : base(commandContext)
        {
            this.DisplayName = "Erase";
        }

        protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
        {
            if (viewModel == null)
            {
                return false;
            }

            // Any contextual item enables the command, even one that maps to no annotation.
            return viewModel.ContextualContent.ReadOnly.Any();
        }

        protected override Task<CommandResult> ExecuteOverride(
            IPresentationViewModel viewModel,
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            if (viewModel == null)
            {
                return Task.FromResult(CommandResult.Cancelled);
            }

            // A drawing is mapped to the annotation that owns it; anything that is neither gives
            // null and is skipped.
            var annotations = viewModel.ContextualContent.ReadOnly.Select(
                                           r =>
                                               (r as AnnotationDrawing)?.Owner ??
                                                r as Annotation)
                                       .Where(a => a != null)
                                       .ToReadOnly();

            // Guards the loop against a null list from the projection above.
            annotations ??= ReadOnlyArray<Annotation>.Empty;
            var changes = new List<CanvasChange>();
            var parents = new List<AnnotatedDrawing>();
            foreach (var annotation in annotations)
            {
                // The parent is captured before removal and kept in a list parallel to the
                // annotations, so index 0 of each lines up for the single-change case.
                parents.Add(annotation.Parent);
                changes.Add(CanvasChange.Create(null, annotation, annotation.Parent));
                // A null parent still yields a change entry; only the removal is skipped.
                annotation.Parent?.Children.Remove(annotation);
            }

            // Exactly one change uses the simpler overload, while zero or several changes fall to
            // the combined entry, so three erased annotations undo together in one step.
            if (changes.Count == 1)
            {
                viewModel.AddUndoAction(annotations[0], parents[0]);
            }
            else
            {
                viewModel.AddUndoAction(CanvasChange.Create(changes), this);
            }

            return Task.FromResult(CommandResult.Completed);
        }
    }
}
