/*
 * A combo box whose content comes entirely from its XAML markup.
 */
using OblaRo.Extensions;

namespace OblaRo.Windows.Controls {
    public partial class ColorComboBox : System.Windows.Controls.ComboBox {
        public ColorComboBox() {
            InitializeComponent();
        }
    }
}
