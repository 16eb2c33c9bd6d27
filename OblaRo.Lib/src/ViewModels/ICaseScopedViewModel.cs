namespace OblaRo.ViewModels;

/// <summary>
/// A view model that works on the case that was open when it was made.
/// </summary>
public interface ICaseScopedViewModel : IViewModel
{
}
