using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace OblaRo.Controls.Images;

/// <summary>
/// Interaction logic for FindPrev.xaml
/// </summary>
public partial class FindPrev : Border {
	/// <summary>
	/// Initializes a new instance of the <see cref="FindPrev"/> class.
	/// </summary>
	public FindPrev() {
		// Builds the arrow from the compiled XAML; the border is empty without it.
		this.InitializeComponent();
	}
}
