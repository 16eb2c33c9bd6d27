using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace OblaRo.Controls.Images;

/// <summary>
/// Contains logic for the FindNext.xaml file.
/// </summary>
public partial class FindNext : Border {
	/// <summary>
	/// Initializes a new instance of the <see cref="FindNext"/> class.
	/// </summary>
	public FindNext() {
		// Loads the arrow markup from XAML; removing it leaves the border blank.
		this.InitializeComponent();
	}
}
