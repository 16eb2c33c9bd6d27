/*
 * Backs the application menu: it supplies fixed parameter objects for the import, export,
 * update-check and sidebar commands, and opens the log folder or the About dialog. It also exposes
 * up to five recent case paths as slot properties for menu items. The constructor subscribes to
 * changes in the recent case list. Every change raises PropertyChanged for all ten slot
 * properties, so bindings re-read both the path and whether the slot exists.
 */
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.Collections;
using OblaRo.IO.Export;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Settings;
using System;

namespace OblaRo.ViewModels
{
    /// <summary>
    /// Provides a base command menu view model.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IMenuViewModel))]
    public class MenuViewModel : ViewModelBase, IMenuViewModel
    {
        #region ~ctor
        /// <summary>
        /// Initializes a new instance of the <see cref="MenuViewModel"/> class.
        /// </summary>
        /// <param name="aboutModelFactory">The About dialog's view model.</param>
        /// <param name="viewModelContext">The view model context.</param>
        public MenuViewModel(Func<IAboutViewModel> aboutModelFactory, IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            // A new About view model is created through this factory on each ShowAbout call, not
            // held once.
            _aboutModelFactory = aboutModelFactory;
            // Registered as a single instance, so this subscription is made once for the
            // application's menu.
            OblaRoContext.AppSettings.General.RecentCasePaths.ItemsChanged += HandleRecentCasePathsChanged;

            // The workspace is built from the resource file name once and can be replaced later
            // through the setter.
            ShowAllWorkspace = new Workspace(Properties.Resources.Workspace_Filename_ShowAll);
        }
        #endregion

        /// <summary>
        /// Hands the configured log path to the shared open-in-filesystem command.
        /// </summary>
        public void OpenLogFileLocation() => Commands.OpenInFilesystem.Execute(OblaRoContext.Paths.Log);

        /// <summary>
        /// The dialog task is not awaited but passed to HandleFaulted, so ShowAbout returns while
        /// the dialog is still open.
        /// </summary>
        public void ShowAbout() => _aboutModelFactory().ShowDialog().HandleFaulted();

        private readonly Func<IAboutViewModel> _aboutModelFactory;

        private void HandleRecentCasePathsChanged(object sender, CollectionChangeEventArgs<string> e)
        {
            // Errors raised by bindings during notification are logged and swallowed, so they do
            // not escape into the code that changed the collection.
            try
            {
                // All five slots are refreshed whatever changed, because one insert or removal can
                // shift every index.
                OnPropertyChanged(nameof(RecentCase1));
                OnPropertyChanged(nameof(RecentCase2));
                OnPropertyChanged(nameof(RecentCase3));
                OnPropertyChanged(nameof(RecentCase4));
                OnPropertyChanged(nameof(RecentCase5));

                OnPropertyChanged(nameof(HasRecentCase1));
                OnPropertyChanged(nameof(HasRecentCase2));
                OnPropertyChanged(nameof(HasRecentCase3));
                OnPropertyChanged(nameof(HasRecentCase4));
                OnPropertyChanged(nameof(HasRecentCase5));
            }
            catch (Exception ex)
            {
                Log.Handle(ex, LogAspect.ViewModel_Selection, false);
            }
        }

        #region IMenuViewModel Members

        /// <summary>
        /// Update checks started from the menu tell the user even when no update is found.
        /// </summary>
        public CheckForUpdatesCommandParameter CheckForUpdatesCommandParameter { get; } = new CheckForUpdatesCommandParameter { NotifyIfNoUpdates = true };

        /// <summary>
        /// Each import entry gets its own parameter with a fixed format. These instances live as
        /// long as the view model and are reused on every invocation.
        /// </summary>
        public ImportCommandParameter ImportDesignationScriptsCommandParameter { get; } = new ImportCommandParameter { Format = ImportFormat.DesignationScripts };
        public ImportCommandParameter ImportMediaScriptsCommandParameter { get; } = new ImportCommandParameter { Format = ImportFormat.MediaScripts };
        public ImportCommandParameter ImportTimelineScriptsCommandParameter { get; } = new ImportCommandParameter { Format = ImportFormat.TimelineScripts };
        public ImportCommandParameter ImportNotebooksCommandParameter { get; } = new ImportCommandParameter { Format = ImportFormat.Notebooks };
        public ImportCommandParameter ImportMediaBatesNumbersCommandParameter { get; } = new ImportCommandParameter { Format = ImportFormat.MediaBatesNumbers };
        public ImportCommandParameter ImportMediaNamesCommandParameter { get; } = new ImportCommandParameter { Format = ImportFormat.MediaNames };

        public ExportCommandParameter ExportExhibitListCommandParameter { get; } = new ExportCommandParameter { Format = ExportFormat.ExhibitList };

        /// <summary>
        /// The sidebar command receives fresh default tree settings instead of the configured media
        /// bar settings, and asks for all records.
        /// </summary>
        public ShowMediaSidebarViewCommandParameter ShowMediaSidebarCommandParameter { get; } = new ShowMediaSidebarViewCommandParameter { Settings = new MediaTreeSettings(), ShowAllRecords = true };

        #region RecentCase1
        /// <summary>
        /// Example: with three stored paths, RecentCase1 to RecentCase3 return indices 0 to 2, and
        /// RecentCase4 and RecentCase5 return null because their Has checks fail.
        /// </summary>
        public string? RecentCase1
        {
            get
            {
                if (!HasRecentCase1) return null;
                return AppSettings.General.RecentCasePaths[0];
            }
        }
        #endregion

        #region RecentCase2
        public string? RecentCase2
        {
            get
            {
                if (!HasRecentCase2) return null;
                return AppSettings.General.RecentCasePaths[1];
            }
        }
        #endregion

        #region RecentCase3
        public string? RecentCase3
        {
            get
            {
                if (!HasRecentCase3) return null;
                return AppSettings.General.RecentCasePaths[2];
            }
        }
        #endregion

        #region RecentCase4
        public string? RecentCase4
        {
            get
            {
                if (!HasRecentCase4) return null;
                return AppSettings.General.RecentCasePaths[3];
            }
        }
        #endregion

        #region RecentCase5
        public string? RecentCase5
        {
            get
            {
                if (!HasRecentCase5) return null;
                return AppSettings.General.RecentCasePaths[4];
            }
        }
        #endregion

        #region HasRecentCase1
        /// <summary>
        /// Slot N exists when the list holds at least N paths. The indexed getters rely on this to
        /// stay in range.
        /// </summary>
        public bool HasRecentCase1
        {
            get { return AppSettings.General.RecentCasePaths.Count >= 1; }
        }
        #endregion

        #region HasRecentCase2
        public bool HasRecentCase2
        {
            get { return AppSettings.General.RecentCasePaths.Count >= 2; }
        }
        #endregion

        #region HasRecentCase3
        public bool HasRecentCase3
        {
            get { return AppSettings.General.RecentCasePaths.Count >= 3; }
        }
        #endregion

        #region HasRecentCase4
        public bool HasRecentCase4
        {
            get { return AppSettings.General.RecentCasePaths.Count >= 4; }
        }
        #endregion

        #region HasRecentCase5
        public bool HasRecentCase5
        {
            get { return AppSettings.General.RecentCasePaths.Count >= 5; }
        }
        #endregion

        #region ShowAllWorkspace
        public Workspace ShowAllWorkspace { get; set; }
        #endregion

        #region IsTranscriptSyncherVisible
        /// <summary>
        /// Always true, so the transcript syncher menu entry is never hidden by this view model.
        /// </summary>
        public bool IsTranscriptSyncherVisible => true;
        #endregion

        #endregion
    }
}
