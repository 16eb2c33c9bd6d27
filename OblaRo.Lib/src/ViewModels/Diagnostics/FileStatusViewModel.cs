using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Autofac.Core;
using Humanizer;
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Diagnostics
{
	/// <summary>Defines a view-model of a service to display a summary of file status messages.</summary>
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IFileStatusViewModel))]
	public class FileStatusViewModel : DialogViewModelBase, IFileStatusViewModel
	{
		#region Fields
		string? _status;
		string? _footer;
		IReadOnlyArray<IFileStatus> _items = ReadOnlyArray<IFileStatus>.Empty;
		string? _saveToFileDefaultName = "OblaRo File Errors.txt";
		string? _itemCaption = "Error";
		#endregion

		#region Constructors
		/// <summary>Initializes a new instance of the <see cref="FileStatusViewModel" /> class.</summary>
		/// <param name="viewModelContext">The view-model context.</param>
		public FileStatusViewModel(IViewModelContext viewModelContext)
			: base(viewModelContext)
		{
			// Only a Close button is shown, because the visibility properties hide buttons with
			// blank captions.
			YesOkCaption = "Close";
			NoCaption = null;
			CancelCaption = null;
		}
		#endregion
		
		#region Methods
		/// <summary>Saves the error messages to a file.</summary>
		/// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
		public Task SaveErrors()
		{
			return TaskHelper.InvokeOnThreadPool(async () =>
			{
				var fileName = SaveToFileDefaultName!;
				var dir = OblaRoContext.FileManager.Paths.DesktopFolder;
				var filePath = Path.Combine(dir, fileName);
				// The caption is pluralised with its count and title-cased; the default "Error"
				// gives a title such as "Save Errors As".
				var caption = ItemCaption.Pluralize(true).Titleize();
				// Proposes a file name not already taken on the desktop, so the default does not
				// overwrite an earlier save.
				filePath = OblaRoContext.FileManager.GetFirstAvailableFilePath(filePath);
				var r = await NavigationService.ShowSaveFileDialog(FileFilter.TextFiles, filePath, "Save " + caption + " As");
				if (!r.Result)
					return;
				filePath = r.Paths.FirstOrDefault();
				if (filePath == null)
					return;
				var s = new StringBuilder();
				foreach (var e in Items)
				{
					// Text file statuses also record the line number; the fields are
					// tab-separated, one item per line.
					if (e is ITextFileStatus te)
					   s.AppendLine(e.Summary + "\t" + te.Filename + "\tLine: " + te.LineNumber);
					else
						s.AppendLine(e.Summary + "\t" + e.Filename);
				}

				// Written after the dialog confirms the path, replacing any existing file of that
				// name.
				File.WriteAllText(filePath, s.ToString());
				ViewModelContext.AppMessenger.Notify($"Saved {caption} to '{filePath}'.");
			});
		}
		#endregion
		
		#region Properties
		/// <summary>Gets or sets the items.</summary>
		public IReadOnlyArray<IFileStatus> Items
		{
			get => _items;
			set
			{
				if (Notifier.SetProperty(ref _items, value))
				{
					OnPropertyChanged(nameof(Items));
				}
			}
		}

		/// <summary>Gets or sets the name of the file to save.</summary>
		public string? SaveToFileDefaultName
		{
			get => _saveToFileDefaultName;
			set => Notifier.SetProperty(ref _saveToFileDefaultName, value);
		}

		/// <summary>Gets or sets the item caption.</summary>
		public string? ItemCaption
		{
			get => _itemCaption;
			set => Notifier.SetProperty(ref _itemCaption, value);
		}

		/// <summary>Gets or sets the status.</summary>
		public string? Status
		{
			get => _status;
			set => Notifier.SetProperty(ref _status, value);
		}

		/// <summary>Gets or sets additional text to display at the bottom of the dialog.</summary>
		public string? Footer
		{
			get => _footer;
			set
			{
				if (Notifier.SetProperty(ref _footer, value))
				{
					OnPropertyChanged(nameof(HasFooter));
					OnPropertyChanged(nameof(Footer));
				}
			}
		}

		/// <summary>Gets a value indicating whether footer information has been provided.</summary>
		public bool HasFooter => !string.IsNullOrWhiteSpace(Footer);

		/// <summary>Gets a value indicating whether the Yes button is visible.</summary>
		public bool IsYesOptionVisible => !string.IsNullOrWhiteSpace(YesOkCaption);

		/// <summary>Gets a value indicating whether the No button is visible.</summary>
		public bool IsNoOptionVisible => !string.IsNullOrWhiteSpace(NoCaption);

		/// <summary>Gets a value indicating whether the Cancel button is visible.</summary>
		public bool IsCancelOptionVisible => !string.IsNullOrWhiteSpace(CancelCaption);
		#endregion
	}
}
