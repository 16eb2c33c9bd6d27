using System;
using System.Printing;
using System.Threading.Tasks;

using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.Properties;
using OblaRo.Printing;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Services
{
    /// <summary>
    /// A <see cref="IWindowsPrintSession"/> on the Windows platform.
    /// </summary>
    [ServiceRegistrationAttribute(ServiceInstanceScope.Transient, typeof(IWindowsPrintSession), typeof(IPrintSession))]
    public class WindowsPrintSession : DisposableObject, IWindowsPrintSession
    {
        /// <summary>
        /// Working copy of the queue's user print ticket; null only after disposal, at which point
        /// the Ticket getter throws ObjectDisposedException.
        /// </summary>
        private PrintTicket _ticket;
        /// <summary>
        /// Re-entrancy guard: writing Settings.PaperSizeInches raises PropertyChanged, whose
        /// handler calls UpdateSettingsFromTicket again.
        /// </summary>
        private bool _isUpdatingFromTicket;

        /// <summary>
        /// Initializes a new instance of the <see cref="WindowsPrintSession"/> class.
        /// </summary>
        /// <param name="printer">The printer for the session.</param>
        /// <param name="settings">The XPS settings for the session.</param>
        /// <param name="navigationService">The Windows navigation service.</param>
        /// <param name="oblaRoContext">The current <see cref="IOblaRoContext"/>.</param>
        public WindowsPrintSession(IWindowsPrinter printer, PrintSettings settings, IWindowsNavigationService navigationService, IOblaRoContext oblaRoContext)
        {
            OblaRoContext = oblaRoContext;
            NavigationService = navigationService;
            Printer = printer;
            Settings = settings;
            // The ticket is cloned so edits made in this session are never written back to the
            // queue's shared user ticket.
            _ticket = printer.PrintQueue.UserPrintTicket.Clone();

            // Subscribed before the initial sync, so PaperSizeInches is updated through the
            // guarded path like any later change.
            Settings.PropertyChanged += Settings_PropertyChanged;

            UpdateSettingsFromTicket();
        }

        /// <summary>
        /// Edits the printer properties.
        /// </summary>
        /// <returns>A task.</returns>
        public async Task EditProperties()
        {
            // The dialog is given the current ticket; reference equality with it means nothing new
            // came back, so settings are left alone.
            var ticket = await NavigationService.ShowPrintDocumentProperties(Printer.PrintQueue, Ticket, null).ConfigureAwait(true);
            if (ticket == Ticket)
                return;
            
            // Assigning through the setter raises a Ticket change notification before the settings
            // are refreshed from it.
            Ticket = ticket;

            UpdateSettingsFromTicket();
        }

        /// <summary>
        /// Releases resources used by the object.
        /// </summary>
        /// <param name="disposing">A value specifying whether the method was called manually, as opposed to by the finalizer.</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                // Unsubscribing keeps the settings object from holding this session alive and
                // stops handlers running after disposal.
                Settings.PropertyChanged -= Settings_PropertyChanged;

                _ticket = null;
            }
        }

        /// <summary>
        /// Updates the settings from a ticket.
        /// </summary>
        private void UpdateSettingsFromTicket()
        {
            if (IsDisposed)
                return;

            // The flag is tested and set under the lock so only one caller runs the update; a
            // nested or concurrent call returns straight away.
            using (TimedLocker.Lock(SyncLock, false))
            {
                if (_isUpdatingFromTicket)
                    return;

                _isUpdatingFromTicket = true;
            }

            try
            {
                // PageMediaSize is measured in 1/96 inch, so dividing by 96 gives inches; for
                // example, 816 by 1056 becomes 8.5 by 11.
                var width = Ticket.PageMediaSize.Width / 96d;
                var height = Ticket.PageMediaSize.Height / 96d;

                // Width and height are nullable when the ticket gives no media size; in that case
                // the paper size is reset to default instead of guessed.
                if (width is double w && height is double h)
                {
                    Settings.PaperSizeInches = new Size((float)w, (float)h);
                }
                else
                {
                    Settings.PaperSizeInches = default;
                }
            }
            finally
            {
                // Cleared in finally so an exception thrown while reading the ticket cannot leave
                // later updates blocked for good.
                using (TimedLocker.Lock(SyncLock, false))
                {
                    _isUpdatingFromTicket = false;
                }
            }
        }

        /// <summary>
        /// Called when the settings change.
        /// </summary>
        /// <param name="sender">The event source.</param>
        /// <param name="e">A <see cref="System.ComponentModel.PropertyChangedEventArgs"/> that contains the event data.</param>
        private void Settings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (IsDisposed)
                return;

            switch (e.PropertyName)
            {
                case nameof(PrintSettings.IsCollated):
                    // Each setting is pushed into the ticket first, and the paper size is then
                    // read back, so the settings match what the ticket reports.
                    Ticket.Collation = Settings.IsCollated ? Collation.Collated : Collation.Uncollated;
                    break;

                case nameof(PrintSettings.CopyCount):
                    Ticket.CopyCount = Settings.CopyCount;
                    break;

                case nameof(PrintSettings.Template):
                    Ticket.PageOrientation = Settings.Template.Orientation.ToWindowsPageOrientation();
                    break;
            }

            // Runs for every property change, including PaperSizeInches itself; the guard in
            // UpdateSettingsFromTicket stops that from recursing.
            UpdateSettingsFromTicket();
        }

        /// <summary>
        /// Gets the current <see cref="IOblaRoContext"/>.
        /// </summary>
        protected IOblaRoContext OblaRoContext { get; }

        /// <summary>
        /// Gets the <see cref="IWindowsNavigationService"/>.
        /// </summary>
        protected IWindowsNavigationService NavigationService { get; }

        /// <summary>
        /// Gets a value indicating whether properties are available for editing.
        /// </summary>
        public bool HasProperties { get; } = true;

        /// <summary>
        /// Gets the print jobs submitted to the print session.
        /// </summary>
        public IndexedList<IPrintJob> Jobs { get; } = new IndexedList<IPrintJob>();

        /// <summary>
        /// Gets the printer for the session.
        /// </summary>
        IPrinter IPrintSession.Printer => Printer;

        /// <summary>
        /// Gets the printer for the session.
        /// </summary>
        public IWindowsPrinter Printer { get; }

        /// <summary>
        /// Gets the print settings for the session.
        /// </summary>
        public PrintSettings Settings { get; }

        /// <summary>
        /// Gets the print ticket associated with the object.
        /// </summary>
        public PrintTicket Ticket
        {
            // ObjectDisposedException after disposal, because Dispose sets the field to null.
            get => _ticket ?? throw new ObjectDisposedException(null);
            private set => Notifier.SetProperty(ref _ticket, value, nameof(Ticket));
        }
    }
}
