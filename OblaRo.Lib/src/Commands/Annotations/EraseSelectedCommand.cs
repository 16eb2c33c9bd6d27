/*
 * Erases the selected annotations, including those reached through the owner of a selected
 * annotation drawing, and records the erasure for undo. Annotations without a parent are skipped.
 * The rest are removed, gathered into canvas changes and registered as one undo entry.
 */
namespace OblaRo.Commands.Annotations
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using OblaRo.Collections;
    using OblaRo.Commands.Presentation;
    using OblaRo.Drawing;
    using OblaRo.Drawing.Annotations;
    using OblaRo.Services;
    using OblaRo.Threading;
    using OblaRo.ViewModels.Presentation;

    public interface IEraseSelectedCommand : ICommand<IPresentationViewModel> { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IEraseSelectedCommand))]
    public class EraseSelectedCommand : PresentationViewModelCommandBase, IEraseSelectedCommand
    {
        public EraseSelectedCommand(ICommandContext commandContext) : base(commandContext)
        {
            this.DisplayName = "Erase Selected";
            this.Category = CommandCategory.Annotation;
            this.Priority = 10;
        }

        protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
        {
            // Only selected items that are themselves annotations count here; a null view model
            // makes the count null, and the comparison yields false.
            return viewModel?.SelectedContent.ReadOnly.ToReadOnlyWhereOfType<Annotation>().Count > 0;
        }

        protected override Task<CommandResult> ExecuteOverride(
            IPresentationViewModel viewModel,
            ICaseContext caseContext,
            IExecutionStatus status)
        {
            var annotations = viewModel?.SelectedContent.SelectToReadOnlyWhereNotNull(
                                            r =>
                                                (r as AnnotationDrawing)?.Owner ??
                                                r as Annotation) ??
                              ReadOnlyArray<Annotation>.Empty;
            
            var changes = new List<CanvasChange>();
            var parents = new List<AnnotatedDrawing>();
            // Erased annotations are tracked separately because skipped ones would break the index
            // pairing with parents.
            var erased = new List<Annotation>();
            foreach (var annotation in annotations)
            {
                var parent = annotation.Parent;
                if (parent != null)
                {
                    parents.Add(parent);
                    erased.Add(annotation);
                    changes.Add(CanvasChange.Create(null, annotation, parent));
                    parent.Children.Remove(annotation);
                }
            }

            // For a selection of A without a parent and B under P, erased holds B and parents
            // holds P, so this pairs B with P.
            if (changes.Count == 1)
            {
                viewModel?.AddUndoAction(erased[0], parents[0]);
            }
            else
            {
                viewModel?.AddUndoAction(CanvasChange.Create(changes), this);
            }

            return Task.FromResult(CommandResult.Completed);
        }
    }
}
