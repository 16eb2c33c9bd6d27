using System;
using System.Printing;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Windows.Devices;
using Autofac.Extras.MvvmCross;
using OblaRo.Windows.Extensions;

namespace OblaRo.Windows.Services
{
	/// <summary>
	/// Class that represents a print session that can be used to manage/update
	/// an existing <see cref="IWindowsPrintSession" /> instance.
	/// </summary>
	[ServiceRegistration(ServiceInstanceScope.Transient, typeof(IWindowsPrintSession), typeof(IPrintSession))]
	public class WindowsPrintSession : DisposableObject, IWindowsPrintSession
	{
		#region Public Properties

		/// <summary>
		/// Gets whether or not this session has editable properties.
		/// </summary>
		public bool HasProperties { get; } = true;

		/// <summary>
		/// Gets the collection of records being handled by this session.
		/// </summary>
		public IndexedList<IMediaRecord> Records { get; } = new IndexedList<IMediaRecord>();

		/// <summary>
		/// Gets the current oblaro context instance used by this instance.
		/// </summary>
		protected IWindowsOblaRoContext OblaRoContext { get; }

		/// <summary>
		/// Gets the current navigation service used by this instance to
		/// navigate to specific views within the handling application.
		/// </summary>
		protected IWindowsNavigationService NavigationService { get; }

		/// <summary>
		/// Gets the instance containing the printer this session will or
		/// has used to print files.
		/// </summary>
		IPrinter IPrintSession.Printer => Printer;

		/// <summary>
		/// Gets the instance containing the printer this session will or
		/// has used to print files.
		/// </summary>
		public IWindowsPrinter Printer { get; }

		/// <summary>
		/// Gets the settings instance tied to the print job being done by
		/// this session.
		/// </summary>
		public PrintSettings Settings { get; }

		/// <summary>
		/// Gets the default job name based on the first selected record.
		/// </summary>
		public string JobNameDefault { get; }

		/// <summary>
		/// Gets the reference to the ticket used by this instance for printing.
		/// </summary>
		public PrintTicket Ticket
		{
			get => _ticket;
			private set => Notifier.SetProperty(ref _ticket, value);
		}
		private PrintTicket _ticket;
		#endregion

		#region Constructor
		/// <summary>
		/// Initializes a new instance.
		/// </summary>
		/// <param name="printer">
		/// The printer used by this session.
		/// </param>
		/// <param name="settings">
		/// The settings instance tied to the print job of this session.
		/// </param>
		/// <param name="defaultJobName">
		/// The default job name to be used when printing this session.
		/// </param>
		/// <param name="navigationService">
		/// The navigation service used to show the printer's job properties.
		/// </param>
		/// <param name="oblaRoContext">
		/// The current oblaro context for the service to utilize.
		/// </param>
		public WindowsPrintSession(
			IWindowsPrinter printer,
			PrintSettings settings,
			string defaultJobName,
			IWindowsNavigationService navigationService,
			IWindowsOblaRoContext oblaRoContext)
		{
			this.OblaRoContext = oblaRoContext;
			this.NavigationService = navigationService;
			this.JobNameDefault = defaultJobName;
			this.Printer = printer;
			this.Settings = settings;
			// Work on a clone so that copy count, collation and orientation changes made here stay
			// in this session's ticket rather than in the queue's user ticket.
			this.Ticket = printer.PrintQueue.UserPrintTicket.Clone();
			this.Settings.PropertyChanged += this.Settings_PropertyChanged;
			// Read the paper size once at start, because the settings do not yet reflect the
			// cloned ticket.
			this.UpdateSettingsFromTicket();
		}

		/// <summary>
		/// Allows the user to modify/edit the print job's properties.
		/// </summary>
		public async Task EditProperties()
		{
			var ticket = await this.NavigationService.ShowPrintDocumentProperties(
				this.Printer.PrintQueue,
				this.Ticket,
				null
			);
			// Only a ticket instance other than the current one is adopted and read back; the same
			// reference leaves the settings as they are.
			if (!ReferenceEquals(ticket, this.Ticket))
			{
				this.Ticket = ticket;
				this.UpdateSettingsFromTicket();
			}
		}

		/// <summary>
		/// Called when the instance is being disposed.
		/// </summary>
		/// <param name="disposing">
		/// If true the instance is being manually disposed.
		/// </param>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (disposing)
			{
				// Unsubscribe first so later settings changes no longer reach this disposed
				// session.
				this.Settings.PropertyChanged -= this.Settings_PropertyChanged;
				this.Ticket = null;
			}
		}

		#endregion

		#region Private Methods

		private void UpdateSettingsFromTicket()
		{
			// After disposal Ticket is null, so reading it here would throw.
			if (this.IsDisposed)
			{
				return;
			}

			// Setting PaperSizeInches below raises PropertyChanged, which calls back into this
			// method. The flag stops that recursion. Only the check-and-set is locked, not the
			// ticket read.
			using (this.SyncLock.Lock())
			{
				if (this._isUpdatingFromTicket)
				{
					return;
				}
				this._isUpdatingFromTicket = true;
			}

			try
			{
				// PageMediaSize is measured in 1/96 inch, so 816 x 1056 becomes 8.5 x 11 inches.
				// Either side may be null, and null stays null through the division.
				var paperWidth = this.Ticket.PageMediaSize.Width / 96D;
				var paperHeight = this.Ticket.PageMediaSize.Height / 96D;
				if (paperWidth.HasValue && paperHeight.HasValue)
				{
					this.Settings.PaperSizeInches = new Size((float)paperWidth.Value, (float)paperHeight.Value);
				}
				else
				{
					// Without both dimensions the paper size falls back to the default Size rather
					// than keeping a stale value.
					this.Settings.PaperSizeInches = default;
				}
			}
			finally
			{
				using (this.SyncLock.Lock())
				{
					this._isUpdatingFromTicket = false;
				}
			}
		}
		private bool _isUpdatingFromTicket = false;

		private void Settings_PropertyChanged(
			object sender,
			System.ComponentModel.PropertyChangedEventArgs e
		)
		{
			// Once disposed, Ticket is null, so no ticket can be updated.
			if (this.IsDisposed)
			{
				return;
			}

			switch (e.PropertyName)
			{
				case nameof(PrintSettings.IsCollated):
					this.Ticket.Collation = this.Settings.IsCollated
						? System.Printing.Collation.Collated
						: System.Printing.Collation.Uncollated;
					break;
				case nameof(PrintSettings.CopyCount):
					this.Ticket.CopyCount = this.Settings.CopyCount;
					break;
				case nameof(PrintSettings.Template):
					this.Ticket.PageOrientation = this.Settings.Template.Orientation.ToWindowsPageOrientation();
					break;
			}

			// Any settings change, including PaperSizeInches itself, re-reads the paper size; the
			// re-entry flag ends the loop.
			this.UpdateSettingsFromTicket();
		}
		#endregion
	}
}
