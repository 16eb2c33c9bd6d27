using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace OblaRo.Controls.Images;

/// <summary>
/// Interaction logic for OblaRoBackground.xaml
/// </summary>
public partial class OblaRoBackground : Border {
	/// <summary>
	/// Initializes a new instance of the <see cref="OblaRoBackground"/> class.
	/// </summary>
	public OblaRoBackground() {
		// Builds the background from its XAML; removing the call leaves the border empty.
		this.InitializeComponent();
	}
}
