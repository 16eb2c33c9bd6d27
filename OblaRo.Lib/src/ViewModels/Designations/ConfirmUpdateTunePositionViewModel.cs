/*
 * Dialog view model that asks whether to save a changed tuning position, built from a previous and
 * new time; its message and confirm caption are composed when the view appears.
 */
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IConfirmUpdateTunePositionViewModel))]
public class ConfirmUpdateTunePositionViewModel : DialogViewModelBase, IConfirmUpdateTunePositionViewModel
{
    private string _message;
    private bool _suppressConfirmation;

    public ConfirmUpdateTunePositionViewModel(TuningMode tuningMode, Change<TimeSpan> positionChange, IViewModelContext viewModelContext) : base(viewModelContext)
    {
        DisplayName = "Confirm Update";
        TuningMode = tuningMode;
        CurrentPosition = positionChange.Value;
        PreviousPosition = positionChange.PreviousValue;
    }

    protected override void OnViewAppearing()
    {
        base.OnViewAppearing();

        var tuningModeLabel = TuningMode.ToString();
        var mode = tuningModeLabel.ToLower();
        // The mode name is lowercased inside sentences but kept as is in the caption; times print
        // as hours, minutes, seconds and hundredths, for example 62.5 seconds as 00:01:02.50.
        Message = $"The {mode} position changed from {PreviousPosition:hh\\:mm\\:ss\\.ff} to {CurrentPosition:hh\\:mm\\:ss\\.ff}." + Str.Nl2 + $"Do you want to save the new {mode} position?";
        YesOkCaption = "Save " + tuningModeLabel + " Position";
    }

    public string Message
    {
        get => _message;
        set => Notifier.SetProperty(ref _message, value);
    }

    public TimeSpan PreviousPosition { get; }

    public TimeSpan CurrentPosition { get; }

    public TuningMode TuningMode { get; }

    public bool SupressConfirmation
    {
        get => _suppressConfirmation;
        set => Notifier.SetProperty(ref _suppressConfirmation, value);
    }
}
