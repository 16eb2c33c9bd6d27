using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace OblaRo.Controls.Images;

/// <summary>
/// Contains logic for the OpenCase.xaml file.
/// </summary>
public partial class OpenCase : Border {
	/// <summary>
	/// Initializes a new instance of the <see cref="OpenCase"/> class.
	/// </summary>
	public OpenCase() {
		// Loads the icon markup from XAML; the border is empty without it.
		this.InitializeComponent();
	}
}
