/*
 * Root of the application settings. It is copyable, cloneable and observable, and it loads from or
 * saves to its default location or a given path. It can reset to defaults synchronously or
 * asynchronously, and it is split into one section per area.
 */
using System.Threading.Tasks;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Settings
{
    public interface IAppSettings : ICopyable<IAppSettings>, ICanClone<IAppSettings>, IObservableObject
    {
        Task LoadDefaults();

        void SetDefaults();

        Task Load();

        Task Load(string path);

        Task Save();

        Task Save(string path);

        IAppSettings CloneEmpty();

        /// <summary>
        /// Every section is get-only, so callers change values inside a section instead of
        /// replacing it.
        /// </summary>
        AudiovisualSettings Audiovisuals { get; }
        DatabaseSettings Database { get; }
        DesignationSettings Designations { get; }
        DiagnosticSettings Diagnostics { get; }
        ExportSettings Export { get; }
        ImportSettings Import { get; }
        LicenseSettings Licensing { get; }
        MediaBarSettings MediaBar { get; }
        PresentationSettings Presentation { get; }
        PrintSettings Printing { get; }
        RegistrationSettings MediaRegistration { get; }
        ReportSettings Reporting { get; }
        ProSyncSettings ProSync { get; }
        FileBrowserSettings FileBrowser { get; }
        ImageStamperSettings ImageStamper { get; }
        GeneralSettings General { get; }
        UpdaterSettings Updater { get; }
        UserInterfaceSettings UserInterface { get; }
    }
}
