using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace OblaRo.Controls.Images;

/// <summary>
/// Contains logic for the Bird.xaml file.
/// </summary>
public partial class Bird : Border {
	/// <summary>
	/// Initializes a new instance of the <see cref="Bird"/> class.
	/// </summary>
	public Bird() {
		// Loads the bird markup from XAML; omit it and nothing renders.
		this.InitializeComponent();
	}
}
