using System.Windows;
using OblaRo.Extensions;
using OblaRo.Windows.Views;

namespace OblaRo.Views;

/// <summary>
/// The media tree's add-media dialog: each Add adds the typed entry, the dialog stays open for
/// the next one until Close.
/// </summary>
[ServiceRegistration]
public partial class AddMediaRecordView : AddMediaRecordViewBase
{
    public AddMediaRecordView()
    {
        InitializeComponent();
    }

    private void HandleAddClick(object sender, RoutedEventArgs e) => ViewModel?.AddCurrent().HandleFaulted();
}
