namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// The database tool that recovers a damaged case database.
/// </summary>
public interface IDatabaseFirstAidViewModel : IDatabaseToolViewModel
{
}
