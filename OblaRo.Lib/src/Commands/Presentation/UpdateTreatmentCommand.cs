    /*
     * Saves annotation changes through SaveAnnotationRecords, but only when the active record set
     * of the presentation content holds a Treatment.
     */
    using System.Threading.Tasks;
    using OblaRo.Models;
    using OblaRo.Services;
    using OblaRo.ViewModels;
    using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;

    namespace OblaRo.Commands.Presentation;

public interface IUpdateTreatmentCommand : ICommand<IPresentationViewModel> { }

/// <summary>
/// Saves annotation changes when the active record is a treatment.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IUpdateTreatmentCommand))]
public class UpdateTreatmentCommand : SaveAnnotationCommandBase, IUpdateTreatmentCommand
{
    /// <summary>
    /// Unlike UpdateClipCommand, it sets no InvalidatesWhen flag of its own.
    /// </summary>
    public UpdateTreatmentCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Update Annotations";
        Category = CommandCategory.Annotation;
    }
    protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
    {
        if (!base.CanExecuteOverride(viewModel, caseContext))
            return false;

        // Beyond the base checks, enabled only for a treatment record.
        return viewModel?.Content.ActiveRecordSet.MediaRecord is Treatment;
    }

    /// <summary>
    /// It passes the same false argument that UpdateClipCommand passes, so treatments and clips are
    /// saved the same way and differ only in the enabling check.
    /// </summary>
    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
        => SaveAnnotationRecords(viewModel, false, caseContext, status);
}
