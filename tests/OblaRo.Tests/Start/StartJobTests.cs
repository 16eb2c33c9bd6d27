/*
 * Builds the program's Autofac container over its assemblies, with mocked platform services and a
 * signature validator that accepts any input, hands it to MvvmCross as the global provider, and
 * runs the start until a licence activation dialog is shown. The preferences tests need Start
 * first, since it writes the preferences file and runs Startup, and they then reload the saved
 * file to check what reached disk. Globals' feature flags and Mvx.IoCProvider are static and
 * shared by every test in the collection, so Dispose clears the flags and puts back the working
 * directory. The last class drives diagnostics, backup and workspace jobs through the shared
 * CaseJobHost instead.
 */
using System.Xml.Linq;
using Autofac;
using Autofac.Extras.MvvmCross;
using Moq;
using MvvmCross;
using MvvmCross.IoC;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Commands.Annotations;
using OblaRo.Dto;
using OblaRo.IO;
using OblaRo.Licensing;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Tests.Jobs;
using OblaRo.Threading;
using OblaRo.Utils;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Diagnostics;
using OblaRo.ViewModels.Preferences;
using Xunit;

namespace OblaRo.Tests.Start;

/// <summary>
/// The main program's start past the signature check (a signed install), with the Windows
/// edition's licence providers: the container as the setup builds it over the netstandard2.0
/// parts, the WPF parts' services as mocks, the user's storage folder a temp folder.
/// </summary>
[Collection(nameof(MvxContainer))]
public sealed class StartJobTests : IDisposable
{
    /// <summary>
    /// A fresh, uniquely named folder for each test; the constructor makes it the user's storage
    /// folder, and Dispose deletes it recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("oblaro-start").FullName;
    /// <summary>
    /// Kept so Dispose can put the current directory back after the start, whatever the start
    /// leaves it as.
    /// </summary>
    private readonly string _workingDirectory = Environment.CurrentDirectory;
    /// <summary>
    /// DefaultValue.Mock makes members that are not set up return mocks rather than null, so the
    /// start can use what navigation returns without a null dereference.
    /// </summary>
    private readonly Mock<INavigationService> _navigation = new() { DefaultValue = DefaultValue.Mock };
    /// <summary>
    /// Completed by the first activation dialog the start shows; TrySetResult ignores any later
    /// one. RunContinuationsAsynchronously keeps the awaiting test from running inline inside the
    /// Show callback.
    /// </summary>
    private readonly TaskCompletionSource<IDialogViewModel<DialogResult>> _activationDialog = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly IMvxIoCProvider _container;

    public StartJobTests()
    {
        var sku = new Mock<ISkuInfo>();
        sku.Setup(s => s.Sku).Returns(Constants.RetailSku);
        sku.Setup(s => s.ProductName).Returns("OblaRo");
        // The same feature list the Windows edition gives, so the edition's four licence providers
        // are the ones held.
        sku.Setup(s => s.Features).Returns(Services.WindowsEdition.Features);
        Globals.Init(sku.Object, isPublic: true);

        var signatures = new Mock<ISignatureValidator>();
        // Every signature check passes, so the start goes past the signed-install check.
        signatures.Setup(s => s.Validate(It.IsAny<string[]>())).Returns(true);
        // Every dialog shown answers Cancel; only an activation dialog is captured for Start to
        // return.
        _navigation.Setup(n => n.Show(It.IsAny<IDialogViewModel<DialogResult>>()))
            .Callback<IDialogViewModel<DialogResult>>(d => { if (d is ILicenseActivationViewModel) _activationDialog.TrySetResult(d); })
            .ReturnsAsync(DialogResult.Cancel);

        var builder = new ContainerBuilder();
        builder.Register(new[]
        {
            typeof(OblaRo.ServiceRegistration).Assembly, typeof(IFFmpegAudiovisualEncoder).Assembly,
            typeof(TextSharpPdfDocument).Assembly, typeof(DocXReportingEngine).Assembly, typeof(OblaRoContext).Assembly,
        }.AsReadOnlyArray());
        // What the Windows parts complete or register: the settings, the command manager, the file
        // manager, the main window's view model.
        builder.Register(c => new TestAppSettings(c.Resolve<ISettingsSerializer>(), c.Resolve<IOblaRoContext>())).As<IAppSettings>();
        // One manager for the whole container, so the commands the tests reach through Context are
        // the ones the start set up.
        builder.RegisterType<TestCommandManager>().As<ICommandManager>().SingleInstance();
        // A mock with CallBase runs the real FileManager code; the Lazy arguments resolve
        // navigation and the contexts only when first used.
        builder.Register(c => new Mock<FileManager>(c.Resolve<IWorkList>(), c.Resolve<Lazy<INavigationService>>(),
            c.Resolve<Lazy<IMediaContext>>(), c.Resolve<Lazy<IOblaRoContext>>()) { CallBase = true }.Object).As<IFileManager>().SingleInstance();
        // Resolving the window view model gives whatever IMainViewModel resolves to, which is what
        // the test on the main view's Show checks.
        builder.Register(c => c.Resolve<IMainViewModel>()).As<IWindowViewModel>();
        builder.Register(_ => signatures.Object).As<ISignatureValidator>();
        builder.Register(_ => _navigation.Object).As<INavigationService>().SingleInstance();
        builder.Register(_ => Mock.Of<ILogger>()).As<ILogger>();
        builder.RegisterSource(new PlatformMocks(skipCommands: true, DefaultValue.Mock));
        // The program resolves through MvvmCross's provider (its own copy of the container), as the commands do.
        Mvx.IoCProvider = _container = new AutofacMvxIocProvider(builder.Build());
        ((Paths)_container.Resolve<IPaths>()).UserStorageFolder = _folder;
    }

    /// <summary>
    /// Resolved on each use rather than held in a field.
    /// </summary>
    private IOblaRoContext Context => _container.Resolve<IOblaRoContext>();

    /// <summary>
    /// The user's preferences file as the program saved it, with no update check at launch.
    /// </summary>
    private async Task SavePreferences()
    {
        var saved = _container.Resolve<IAppSettings>();
        saved.SetDefaults();
        // Turned off before saving, so the start reads a file that asks for no update check; the
        // first test checks this value after the start.
        saved.Updater.CheckForUpdatesAtLaunch = false;
        await saved.Save(Context.Paths.LocalSettings);
    }

    internal async Task<IDialogViewModel<DialogResult>> Start()
    {
        // Must come before Startup, which loads the preferences from this file.
        await SavePreferences();
        // The Windows command manager gives the colour presets their default hotkeys as it
        // starts, which makes them editable in the preferences.
        foreach (var preset in Context.CommandManager.Commands.All.OfType<IColorPresetCommandBase>())
            preset.TrySetHotkey("Shift+" + preset.Preset, true, true);
        await Context.Startup();
        // Throws TimeoutException if no activation dialog is shown within 20 seconds.
        return await _activationDialog.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task The_start_loads_the_preferences_shows_the_main_view_and_asks_for_a_licence()
    {
        var dialog = await Start();

        Assert.False(Context.AppSettings.Updater.CheckForUpdatesAtLaunch);
        // The main view is shown exactly once during the start.
        _navigation.Verify(n => n.Show(It.Is<IWindowViewModel>(m => m is MainViewModel)), Times.Once);
        Assert.IsType<LicenseActivationViewModel>(dialog);
        // The stand-ins refused: no licence, the status given by one of the edition's providers.
        var status = _container.Resolve<ILicenseService>().Status;
        Assert.False(status.IsActive());
        // Any of the edition's providers may be the one reporting the refused status, so the test
        // accepts each of them.
        Assert.Contains(status.Provider.GetType(), new[] { typeof(OcLicFileLicenseProvider), typeof(SoloOfflineLicenseProvider),
            typeof(SoloOnlineLicenseProvider), typeof(OverrideLicenseProvider) });
        Assert.False(Context.IsLicensed);
    }

    /// <summary>
    /// The preferences dialog as its view opens it: attached, shown (the General pane first) and
    /// reloaded; OK closes it.
    /// </summary>
    private async Task<PreferencesViewModel> OpenPreferences()
    {
        // Close must return true for TryClose below to report success.
        _navigation.Setup(n => n.Close(It.IsAny<IDialogViewModel<DialogResult>>(), It.IsAny<DialogResult>())).ReturnsAsync(true);
        var preferences = (PreferencesViewModel)_container.Resolve<IPreferencesViewModel>();
        preferences.ViewAttached(new object());
        preferences.ViewAppearing();
        preferences.ViewAppeared();
        await preferences.Reload(false);
        return preferences;
    }

    /// <summary>
    /// The General pane's feature flags box typed in and saved with OK.
    /// </summary>
    private async Task SaveFeatureFlags(string flags)
    {
        var preferences = await OpenPreferences();
        var general = Assert.IsType<GeneralPreferencesViewModel>(preferences.SelectedPaneModel);
        general.FeatureFlags = flags;
        // Yes is the OK answer; TryClose returns true once the dialog closes and its panes are
        // saved.
        Assert.True(await preferences.TryClose(DialogResult.Yes));
    }

    [Fact]
    public async Task A_feature_flag_saved_in_the_general_preferences_turns_its_feature_on_until_removed()
    {
        await Start();
        // Off before any flag is saved, since Dispose of an earlier test cleared the flags.
        Assert.False(Globals.HasFeature_Timelines);

        // The main view's context shows the timeline scripts tab as HasFeature_Timelines says.
        await SaveFeatureFlags("+Timelines");

        Assert.True(Globals.HasFeature_Timelines);
        // A licence provider the edition already has stays on while flags change.
        Assert.True(Globals.HasFeature(Feature.Licensing_Provider_SoloOnline));
        var loaded = _container.Resolve<IAppSettings>();
        // Loading the file into a fresh settings object proves the flags reached disk, not just
        // memory.
        XmlUtil.Load<AppSettingsDto>(Context.Paths.LocalSettings).CopyTo(loaded);
        Assert.Equal(new[] { "+Timelines" }, loaded.General.FeatureFlags);

        // An empty box clears the saved flags, which turns Timelines back off.
        await SaveFeatureFlags("");

        Assert.False(Globals.HasFeature_Timelines);
        Assert.True(Globals.HasFeature(Feature.Licensing_Provider_SoloOnline));
    }

    [Fact]
    public async Task Feature_flags_split_on_any_separator_and_turn_no_licence_provider_on_or_off()
    {
        await Start();

        // Comma, semicolon and space all separate flags, and "Monkey" with no sign turns its
        // feature on. The licence entries are there to show that flags neither remove SoloOnline
        // nor add Oc30NameKey.
        await SaveFeatureFlags("Monkey,+Timelines; -Licensing.Provider.SoloOnline +Licensing.Provider.Oc30NameKey");

        Assert.True(Globals.HasFeature_Monkey);
        Assert.True(Globals.HasFeature_Timelines);
        Assert.True(Globals.HasFeature(Feature.Licensing_Provider_SoloOnline));
        Assert.False(Globals.HasFeature(Feature.Licensing_Provider_Oc30NameKey));
    }

    [Fact]
    public async Task Saving_the_preferences_writes_the_presentation_pane_to_the_file()
    {
        await Start();
        var preferences = await OpenPreferences();
        var presentation = (PresentationPreferencesViewModel)preferences.PresentationModel;
        // The tenth preset is changed so the saved file differs from the defaults.
        presentation.ColorPresets[9].Color = Graphics.Colors.LightGreen;

        Assert.True(await preferences.TryClose(DialogResult.Yes));

        var loaded = _container.Resolve<IAppSettings>();
        XmlUtil.Load<AppSettingsDto>(Context.Paths.LocalSettings).CopyTo(loaded);
        Assert.Equal(Graphics.Colors.LightGreen, loaded.Presentation.ColorPresets[9]);
    }

    public void Dispose()
    {
        // Clearing the static flags keeps a later test from starting with "+Timelines" or "Monkey"
        // on.
        Globals.SetFeatureFlags([]);
        Environment.CurrentDirectory = _workingDirectory;
        Directory.Delete(_folder, true);
    }
}

/// <summary>
/// Show Diagnostics, a hotkey command, as a licensed user runs it.
/// </summary>
[Collection(nameof(MvxContainer))]
public sealed class ShowDiagnosticsJobTests
{
    [Fact]
    public async Task Show_diagnostics_opens_the_shipped_diagnostics_workspace()
    {
        await using var host = new CaseJobHost();
        // A successful layout load lets the command report completion.
        host.Navigation.Setup(n => n.TryLoadLayout(It.IsAny<string>())).ReturnsAsync(true);

        var result = await host.Container.Resolve<IShowDiagnosticsCommand>().Execute();

        Assert.True(result.IsCompleted);
        var path = Path.Combine(host.App.Object.Paths.AppWorkspaceFolder, "Diagnostics.ocws");
        host.Navigation.Verify(n => n.TryLoadLayout(path));
        // Reads the workspace file from disk and gathers the serializationId of each contentPane;
        // a pane without the attribute gives null.
        var panes = XElement.Load(path).Descendants("contentPane").Select(p => (string?)p.Attribute("serializationId"));
        Assert.Contains("Diagnostics.TasksViewModel", panes);
        Assert.Contains("Diagnostics.DisplaysViewModel", panes);
    }

    [Fact]
    public async Task A_restore_asked_for_while_a_backup_is_being_made_leaves_the_backup_working()
    {
        await using var host = new CaseJobHost(typeof(INewCaseViewModel), typeof(ITextPromptDialogViewModel));
        using var held = await host.NewCase("smith v jones");
        // Left pending, so the backup's name prompt stays open and the backup stays in progress.
        var name = new TaskCompletionSource<DialogResult>();
        var prompt = host.Answer(new Mock<ITextPromptDialogViewModel>().SetupAllProperties().Object);
        Mock.Get(prompt).Setup(p => p.ShowDialog()).Returns(name.Task);
        var backups = (DatabaseBackupViewModel)host.Container.Resolve<IDatabaseBackupViewModel>();

        // Not awaited, so the restore below is asked for while the backup is still running.
        var creating = backups.CreateBackup();
        await backups.RestoreSelectedBackup();

        // The restore returns without ending the backup's working state; only cancelling the
        // prompt and finishing the backup clears it.
        Assert.True(backups.IsWorking);
        name.SetResult(DialogResult.Cancel);
        await creating;
        Assert.False(backups.IsWorking);
    }

    /// <summary>
    /// The start's workspace step when the preferences hold no active workspace: the default
    /// workspace opens.
    /// </summary>
    [Fact]
    public async Task With_no_stored_workspace_the_start_opens_the_default_workspace()
    {
        await using var host = new CaseJobHost();
        host.Navigation.Setup(n => n.TryLoadLayout(It.IsAny<string>())).ReturnsAsync(true);
        // With no active workspace stored, LoadUserWorkspace has to fall back to the default one.
        host.App.Object.AppSettings.UserInterface.ActiveWorkspace = null;
        // CallBase runs the real LoadUserWorkspace; only the command manager and context arguments
        // are given, as Lazy values over the host's.
        var navigation = new Mock<NavigationService>(null!, null!, null!, null!, null!, null!, null!,
            new Lazy<ICommandManager>(() => host.Manager), new Lazy<IOblaRoContext>(() => host.App.Object)) { CallBase = true };

        await navigation.Object.LoadUserWorkspace();

        host.Navigation.Verify(n => n.TryLoadLayout(Path.Combine(host.App.Object.Paths.AppWorkspaceFolder, "AnnotatePresent.ocws")));
    }
}
