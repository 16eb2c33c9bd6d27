using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace OblaRo.Controls.Images;

/// <summary>
/// Contains logic for the LoadingSpinnerWhite.xaml file.
/// </summary>
public partial class LoadingSpinnerWhite : System.Windows.Controls.UserControl {
	/// <summary>
	/// Initializes a new instance of the <see cref="LoadingSpinnerWhite"/> class.
	/// </summary>
	public LoadingSpinnerWhite() {
		// Builds the spinner from its XAML; the control stays empty if this is removed.
		this.InitializeComponent();
	}
}
