namespace OblaRo.ViewModels.Presentation
{
    /// <summary>
    /// A presentation window shown on a physical display.
    /// </summary>
    public interface IPresentationDisplayViewModel : IPresentationDisplayViewModelBase
    {
    }
}
