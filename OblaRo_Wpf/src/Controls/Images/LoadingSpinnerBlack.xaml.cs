using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace OblaRo.Controls.Images;

/// <summary>
/// Contains logic for the LoadingSpinnerBlack.xaml file.
/// </summary>
public partial class LoadingSpinnerBlack : System.Windows.Controls.UserControl {
	/// <summary>
	/// Initializes a new instance of the <see cref="LoadingSpinnerBlack"/> class.
	/// </summary>
	public LoadingSpinnerBlack() {
		// Loads the spinner markup from XAML; skipping it leaves the control without content.
		this.InitializeComponent();
	}
}
