using System.Windows.Controls;

namespace OblaRo.Controls;

/// <summary>
/// Interaction logic for ColorComboBox.xaml
/// </summary>
public partial class ColorComboBox : ComboBox
{
    /// <summary>
    /// All appearance comes from the XAML; no behavior is added here.
    /// </summary>
    public ColorComboBox()
    {
        InitializeComponent();
    }
}
