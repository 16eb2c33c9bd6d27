/*
 * Rotates the pages of the selected documents and page records by an angle given in the parameter
 * or entered in a prompt, then hands the work to the batch rotate base class. The chosen angle
 * goes into a new parameter together with the same records. The base class calls GetRotation for
 * each media item to get its new absolute angle.
 */
using OblaRo.Threading;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels;

namespace OblaRo.Commands;

/******************************************************************************/
public class RotatePagesCommandParameter :RecordCommandParameter, IRotatePagesCommandParameter
{
    public float? DegreesClockwise { get; set; }
}

public interface IRotatePagesCommand : ICommand<IRotatePagesCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IRotatePagesCommand))]
public class RotatePagesCommand
    : BatchMediaRotateCommandBase<IRotatePagesCommandParameter>,  IRotatePagesCommand
{
    /**************************************************************************/
    public RotatePagesCommand(
        Func<INumericPromptDialogViewModel> numericPromptModelFactory,
        IMediaProvider mediaProvider,
        ICommandContext commandContext)
        : base(mediaProvider, commandContext)
    {
        DisplayName = "Rotate Pages";
        _numericPromptModelFactory = numericPromptModelFactory;
    }

    /**************************************************************************/
    protected override async Task<CommandResult> ExecuteOverride(
        IRotatePagesCommandParameter? param,
        ICaseContext caseContext,
        IExecutionStatus status)
    {
        var records = GetRecords(param, true, true);

        var documents = records.OfType<Document>().ToList();
        var imageFiles = records.OfType<Page>().ToList();

        // Pages are counted for the dialog text: two documents with 3 and 5 children plus one page
        // give 9, shown as "Rotate 9 Pages".
        var total = documents.Select(d => d.ChildCount).DefaultIfEmpty().Sum()
            + imageFiles.Count;

        var degreesClockwise = param?.DegreesClockwise;

        if (degreesClockwise == null)
        {
            var vm = _numericPromptModelFactory();

            // The command is a single instance, so the prompt opens with the angle entered last
            // time.
            vm.NumericValue     = (decimal)_rotationAngle;
            vm.DisplayName      = "Rotate " + "Page".ToQuantity(total);
            vm.Prompt           = "Please enter a rotation angle for the selected " +
                "page".ToQuantity(total) + ":";
            vm.FieldCaptionAfter= "degrees clockwise";
            vm.YesOkCaption     = "Rotate " + "Page".ToQuantity(total);

            if (await vm.ShowDialog() != DialogResult.Yes)
                return CommandResult.Cancelled;

            _rotationAngle  = (float)vm.NumericValue;
            degreesClockwise = (float)vm.NumericValue;
        }

        Guard.IsTrue(degreesClockwise.HasValue);

        // The records read above are passed on, so the base class works on the same selection.
        param = new RotatePagesCommandParameter
        {
            DegreesClockwise = degreesClockwise,
            Records          = records
        };

        return await base.ExecuteOverride(param, caseContext, status);
    }

    /**************************************************************************/
    protected override Task<float> GetRotation(
        float currentDegreesClockwise,
        IL2MediaWithFile media,
        IRotatePagesCommandParameter? param,
        IExecutionStatus status)
    {
        // An angle of 0 resets the page to 0 degrees instead of leaving its current rotation.
        if (param?.DegreesClockwise == 0)
            return Task.FromResult(0f);

        // Any other angle is added to the current one without wrapping: 270 plus 180 returns 450.
        var degreesClockwise = currentDegreesClockwise + param?.DegreesClockwise;
        return Task.FromResult(degreesClockwise ?? 0);
    }

    private readonly Func<INumericPromptDialogViewModel> _numericPromptModelFactory;
    private float _rotationAngle;
}
