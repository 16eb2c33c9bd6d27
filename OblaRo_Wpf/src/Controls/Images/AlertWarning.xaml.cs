using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace OblaRo.Controls.Images;

/// <summary>
/// Displays the warning alert icon.
/// </summary>
public partial class AlertWarning : System.Windows.Controls.Border {
	/// <summary>
	/// Initializes a new instance of the <see cref="AlertWarning"/> class.
	/// </summary>
	public AlertWarning() {
		// Must run in the constructor, or the warning icon markup is never loaded.
		this.InitializeComponent();
	}
}
