namespace OblaRo.Windows.Views
{
  /// <summary>
  /// A view that is a window of its own; the application context styles its chrome.
  /// </summary>
  public interface IWpfWindowView : IWpfView
  {
  }
}
