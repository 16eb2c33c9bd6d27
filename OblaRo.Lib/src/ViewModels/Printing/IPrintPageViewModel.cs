namespace OblaRo.ViewModels.Printing;

/// <summary>
/// The canvas of one printed page, sized and laid out for the printer's paper.
/// </summary>
public interface IPrintPageViewModel : IPrintPageViewModelBase
{
}
