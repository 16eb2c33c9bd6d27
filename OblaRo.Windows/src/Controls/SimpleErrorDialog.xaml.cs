/*
 * Shows an error message and its detail in a window that is its own data context, so bindings read
 * Message and Detail and refresh when their setters raise PropertyChanged.
 */
using System.ComponentModel;
using System.Windows;

namespace OblaRo.Windows.Controls
{
	public partial class SimpleErrorDialog : Window, INotifyPropertyChanged {
		public event PropertyChangedEventHandler PropertyChanged;

		public SimpleErrorDialog() {
			InitializeComponent();
			DataContext = this;
		}

		public string Detail {
			get => _detail;
			set {
				_detail = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Detail)));
			}
		}

		public string Message {
			get => _message;
			set {
				_message = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Message)));
			}
		}

		private void HandleCopyToClipboardClick(object sender, RoutedEventArgs e) {
			// Only the Detail text is copied; Message is not placed on the clipboard.
			System.Windows.Clipboard.SetDataObject(Detail);
		}

		private string _message;
		private string _detail;
	}
}
