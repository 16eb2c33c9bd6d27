/*
 * Creates a new case from a dialog's answers and then opens it. A case folder is made under the
 * chosen path and the schema database matching the chosen extension is copied into it. The
 * standard subfolders are created, and the copied database is initialized with a clone of the
 * database settings. Opening is delegated to the OpenCase command once the files exist.
 */
using OblaRo.Threading;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Settings;
using OblaRo.ViewModels;
using OblaRo.Properties;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands;

public interface INewCaseCommand : ICommand { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(INewCaseCommand))]
public class NewCaseCommand : Command, INewCaseCommand
{
    private readonly Func<INewCaseViewModel> _newCaseModelFactory;

    public NewCaseCommand(Func<INewCaseViewModel> newCaseModelFactory
        , IDataContext dataContext
        , ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = Resources.Case_NewCase;
        DataContext = dataContext;

        _newCaseModelFactory = newCaseModelFactory;
    }

    protected IDataContext DataContext { get; }

    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        INewCaseViewModel vm = _newCaseModelFactory();
        if (await vm.ShowDialog() != DialogResult.Yes)
        {
            return CommandResult.Cancelled;
        }

        Log.Info($"Creating new case: {vm.CaseName} ({vm.DatabaseExtension}) at {vm.Path}...", LogAspect.Case_Lifecycle);

        // The case name becomes a folder under the chosen parent path.
        string casePath = Path.Combine(vm.Path, vm.CaseName);
        string ext = vm.DatabaseExtension;

        string schemaFilename = Resources.Database_SchemaFilenameWithoutExtension;
        string dbFilename = Resources.Database_FilenameWithoutExtension;

        Guard.IsNotNull(schemaFilename, "schemaPath");
        Guard.IsNotNull(dbFilename, "dbPath");

        // The schema and database names get the chosen database extension. For example, a base
        // name X with extension E becomes X.E. The schema is read from the app's schema folder,
        // and the database is written into the case folder.
        string schemaPath = Path.Combine(CommandContext.FileManager.Paths.SchemaFolder, Path.ChangeExtension(schemaFilename, ext));
        string dbPath = Path.Combine(casePath, Path.ChangeExtension(dbFilename, ext));

        // The case folder must exist before the copy, because File.Copy does not create
        // destination folders.
        CommandContext.FileManager.EnsureFolder(casePath);

        schemaPath = CommandContext.FileManager.PreparePath(schemaPath);
        dbPath = CommandContext.FileManager.PreparePath(dbPath);

        // File.Copy without an overwrite flag throws if a database already exists at the
        // destination, so an existing case is never replaced.
        File.Copy(schemaPath, dbPath);
        // Resets attributes carried over from the schema file, such as read-only, so the new
        // database can be written.
        File.SetAttributes(dbPath, FileAttributes.Normal);

        Directory.CreateDirectory(Path.Combine(casePath, Constants.DefaultAudiovisualsFolder));
        Directory.CreateDirectory(Path.Combine(casePath, Constants.DefaultDocumentsFolder));
        Directory.CreateDirectory(Path.Combine(casePath, Constants.DefaultExportsFolder));
        Directory.CreateDirectory(Path.Combine(casePath, Constants.DefaultReportsFolder));
        Directory.CreateDirectory(Path.Combine(casePath, Constants.DefaultSynchedVideosFolder));
        Directory.CreateDirectory(Path.Combine(casePath, Constants.DefaultTranscriptsFolder));
        Directory.CreateDirectory(Path.Combine(casePath, Constants.DefaultTreatmentsFolder));
        Directory.CreateDirectory(Path.Combine(casePath, Constants.DefaultNativeFolder));

        DatabaseSettings dbSettings = CommandContext.AppSettings.Database.Clone();
        // Initialization runs on the copied file before the case is opened.
        DataContext.GetCaseDatabase(dbPath, dbSettings).Initialize(DataContext);

        Log.Info("Case created.", LogAspect.Case_Lifecycle);

        // The open result is discarded, so this command reports Completed even if opening fails.
        _ = await CommandContext.CommandManager.Commands.OpenCase.Execute(casePath);

        return CommandResult.Completed;
    }
}
