using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace OblaRo.Controls.Images;

/// <summary>
/// Contains logic for the DarkBackground.xaml file.
/// </summary>
public partial class DarkBackground : Border {
	/// <summary>
	/// Initializes a new instance of the <see cref="DarkBackground"/> class.
	/// </summary>
	public DarkBackground() {
		// Creates the background content from the XAML; without this call the border stays empty.
		this.InitializeComponent();
	}
}
