/*
 * Wraps a failed media record for display. The constructor fills the message, label, missing flag
 * and optional path directly, without raising notifications. After that, each property setter
 * raises a change notification through Notifier.SetProperty.
 */
using System.IO;

using OblaRo.Models;
using OblaRo.Services;
using OblaRo.IO;

namespace OblaRo.ViewModels
{
	public class FailedMediaViewModel : ViewModelBase
	{
		private string _message;
		private bool _isMissing;
		private string? _path;
		private IMediaRecord _record;
		private string? _label;
		private bool _hasPath;

		public FailedMediaViewModel(IMediaRecord record, string? message, string? path,
			bool isMissing,
			IViewModelContext ctx) : base(ctx)
		{
			// A null message becomes an empty string, so Message starts out non-null.
			_message = message ?? string.Empty;
			// The label is read from the record once, so setting Record later leaves Label
			// unchanged.
			_label = record.GetLabel();
			_record = record;
			_isMissing = isMissing;
			// HasPath is set only at construction; later changes to Path do not update it.
			if (path is not null)
			{
				_path = path;
				_hasPath = true;
			}
		}

		public bool HasPath
		{
			get => _hasPath;
			set => Notifier.SetProperty(ref _hasPath, value);
		}

		public string Message
		{
		    get => _message;
		    set => Notifier.SetProperty(ref _message, value);
		}

		public bool IsMissing
		{
			get => _isMissing;
			set => Notifier.SetProperty(ref _isMissing, value);
		}

		public string? Path
		{
		    get => _path;
		    set => Notifier.SetProperty(ref _path, value);
		}

		public IMediaRecord Record
		{
		    get => _record;
		    set => Notifier.SetProperty(ref _record, value);
		}

		public string? Label
		{
			get => _label;
			set => Notifier.SetProperty(ref _label, value);
		}
	}
}
