namespace OblaRo.ViewModels;

/// <summary>
/// A pane showing the file, media and database properties of the active record.
/// </summary>
public interface IPropertiesViewModel : IDockableViewModel
{
}
