/*
 * Holds a list of import messages and a status text for a dialog, and can write the message
 * summaries to a text file the user picks. Both properties notify listeners when they change.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.Input;

using OblaRo;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Models;
using OblaRo.IO.Import;
using OblaRo.Collections;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Diagnostics
{
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IImportStatusViewModel))]
	public class ImportStatusViewModel : DialogViewModelBase, IImportStatusViewModel
	{
		public ImportStatusViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
		{
		}

		/// <summary>
		/// Runs on the thread pool. It proposes an available file name on the desktop and shows a
		/// save dialog. It returns quietly when the dialog is cancelled or gives no path; otherwise
		/// it writes one summary per line, overwriting the chosen file, and sends a notice with the
		/// path.
		/// </summary>
		public Task SaveErrors()
		{
			return TaskHelper.InvokeOnThreadPool(async () =>
			{
				string name = "OblaRo Import Errors.txt";
				string path = Path.Combine(OblaRoContext.FileManager.Paths.DesktopFolder, name);
				path = OblaRoContext.FileManager.GetFirstAvailableFilePath(path);
				var results = await NavigationService.ShowSaveFileDialog(FileFilter.TextFiles, path, "Save Errors As");
				if (!results.Result)
					return;
				path = results.Paths.FirstOrDefault();
				if (path is null)
					return;
				var sb = new StringBuilder();
				// Messages is read once when the loop starts, so replacing it during the write
				// does not change what is saved.
				foreach (var message in Messages)
				{
					sb.AppendLine(message.Summary);
				}
				File.WriteAllText(path, sb.ToString());
				ViewModelContext.AppMessenger.Notify($"Saved errors to '{path}'.");
			});
		}

		/// <summary>
		/// Starts as the empty array, so Messages is null only if null is assigned.
		/// </summary>
		private IReadOnlyArray<IImportMessage> _messages = ReadOnlyArray<IImportMessage>.Empty;
		public IReadOnlyArray<IImportMessage> Messages
		{
		    get => _messages;
			set
			{
				// When the value changes, Messages is notified here in addition to whatever
				// SetProperty raises; when it does not change, nothing more happens.
				if (!Notifier.SetProperty(ref _messages, value, out _, true))
					return;

				OnPropertyChanged(nameof(Messages));
			}
		}
		
		private string? _status;
		public string? Status
		{
		    get => _status;
		    set => Notifier.SetProperty(ref _status, value);
		}
	}
}
