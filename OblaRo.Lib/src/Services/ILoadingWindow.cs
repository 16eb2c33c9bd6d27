namespace OblaRo.Services;

/// <summary>
/// The window shown while the program starts; the app context closes it once the main view is up.
/// </summary>
public interface ILoadingWindow
{
    void Close();
}
