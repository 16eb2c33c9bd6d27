namespace OblaRo.ViewModels.Designations;

/// <summary>
/// The dockable dashboard that shows the designation being presented.
/// </summary>
public interface IDesignationDashboardViewModel :
    IDockableViewModel,
    ICanvasViewModel
{
}
