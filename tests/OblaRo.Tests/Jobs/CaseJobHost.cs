using Autofac;
using Autofac.Extras.MvvmCross;
using Moq;
using MvvmCross;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.IO.Import;
using OblaRo.Licensing;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.MediaRegistration;
using Xunit;

namespace OblaRo.Tests.Jobs;

/// <summary>
/// The core as the program builds it, its container made from the core's and the iTextSharp part's registrations; the
/// platform part's services are mocks, its file manager the core's own. A case made in a temp
/// folder by the New Case command is open through the case provider.
/// </summary>
/// <remarks>
/// The provider is static: test classes that set it run in the <see cref="MvxContainer"/> collection.
/// </remarks>
public sealed class CaseJobHost : IAsyncDisposable
{
    private sealed class MainThread : SynchronousDispatcher, IMainThreadDispatcher;

    public string Folder { get; } = Directory.CreateTempSubdirectory("oblaro-jobs").FullName;
    public Mock<IOblaRoContext> App { get; } = new() { DefaultValue = DefaultValue.Mock };
    public Mock<INavigationService> Navigation { get; } = new() { DefaultValue = DefaultValue.Mock };
    public ICommandManager Manager { get; }
    public IContainer Container { get; }

    private readonly Dictionary<Type, object> _answers = [];

    /// <summary>
    /// Serves this instance for T, one of the types the host was made to answer (a dialog view model
    /// the test fills in).
    /// </summary>
    public T Answer<T>(T instance) where T : class
    {
        _answers[typeof(T)] = instance;
        return instance;
    }

    /// <summary>
    /// Makes the case <paramref name="name"/> in the host's folder through the New Case command and
    /// holds it; the host must answer <see cref="INewCaseViewModel"/>.
    /// </summary>
    public async Task<ICaseContext> NewCase(string name)
    {
        var dialog = Answer(Mock.Of<INewCaseViewModel>(d => d.CaseName == name && d.Path == Folder && d.DatabaseExtension == ".sqlite"));
        Mock.Get(dialog).Setup(d => d.ShowDialog()).ReturnsAsync(DialogResult.Yes);
        var result = await Manager.Commands.NewCase.Execute();
        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        Assert.True(App.Object.Case.TryHold(out var held));
        return held!;
    }

    /// <summary>
    /// Imports smith.txt, a two-page transcript of 25 numbered lines a page (Q and A in turn), each
    /// page headed "Page N", through the Import command; the transcript dialog names the deponent
    /// John Smith. The host must answer <see cref="IEditTranscriptInfoViewModel"/>.
    /// </summary>
    public async Task ImportTranscript()
    {
        var path = Path.Combine(Folder, "smith.txt");
        File.WriteAllLines(path, Enumerable.Range(1, 2).SelectMany(p => Enumerable.Range(1, 25)
            .Select(l => $"{l,2}   {(l % 2 == 1 ? "Q" : "A")}.  Page {p} line {l}.").Prepend($"Page {p}")));
        var info = Answer(new Mock<IEditTranscriptInfoViewModel>().SetupAllProperties().Object);
        Mock.Get(info).Setup(d => d.ShowDialog()).ReturnsAsync(DialogResult.Yes)
            .Callback(() => (info.DeponentFirstName, info.DeponentLastName) = ("John", "Smith"));

        var result = await Manager.Commands.Import.Execute(new ImportCommandParameter { Format = ImportFormat.TranscriptsAsText, Paths = path.AsReadOnlyArrayOf(), Records = ReadOnlyArray<IRecord>.Empty });

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
    }

    /// <summary>
    /// Add Media as the platform runs it: paths compare as on this file system, and the registration
    /// dialog, accepted, prepares and checks the candidates through the case's registrar as its view
    /// model does; the host must answer <see cref="IMediaRegistrationViewModel"/>.
    /// </summary>
    public void AnswerMediaRegistration(ICaseContext caseContext)
    {
        var comparer = Mock.Get(Container.Resolve<IPaths>().Comparer);
        comparer.Setup(c => c.PathBeginsWith(It.IsAny<string>(), It.IsAny<string>())).Returns((string path, string start) => path.StartsWith(start, StringComparison.Ordinal));
        comparer.As<IEqualityComparer<string>>().Setup(c => c.Equals(It.IsAny<string>(), It.IsAny<string>())).Returns((string a, string b) => string.Equals(a, b, StringComparison.Ordinal));

        var candidates = new ObservableList<MediaRegistration>();
        var registration = new Mock<IMediaRegistrationViewModel>();
        registration.Setup(r => r.RegistrationCandidates).Returns(candidates);
        registration.Setup(r => r.Registrations).Returns(() => candidates.ReadOnly);
        registration.Setup(r => r.ShowDialog()).Returns(async () =>
        {
            foreach (var reg in candidates.ReadOnly)
                caseContext.MediaRegistrar.PrepareRegistration(reg, new ExecutionStatus());
            await caseContext.MediaRegistrar.ValidateL1Ids(candidates.ReadOnly);
            return DialogResult.Yes;
        });
        Answer(registration.Object);
    }

    /// <param name="answered">The interfaces whose instances the test serves through <see cref="Answer{T}"/>.</param>
    public CaseJobHost(params Type[] answered)
    {
        var builder = new ContainerBuilder();
        builder.Register(ReadOnlyArray.AsReadOnlyArray(new[] { typeof(OblaRo.ServiceRegistration).Assembly, typeof(TextSharpPdfDocument).Assembly }));
        foreach (var type in answered)
            builder.Register(_ => _answers[type]).As(type);
        builder.RegisterType<TestCommandManager>().As<ICommandManager>().SingleInstance();
        builder.Register(_ => App.Object).As<IOblaRoContext>().SingleInstance();
        builder.Register(_ => Navigation.Object).As<INavigationService>().SingleInstance();
        builder.Register(c => new Mock<FileManager>(c.Resolve<IWorkList>(), c.Resolve<Lazy<INavigationService>>(),
            c.Resolve<Lazy<IMediaContext>>(), c.Resolve<Lazy<IOblaRoContext>>()) { CallBase = true }.Object).As<IFileManager>().SingleInstance();
        builder.RegisterSource(new PlatformMocks(skipCommands: true));
        Container = builder.Build();
        // The command registry resolves the commands through MvvmCross's provider once, on first use.
        Mvx.IoCProvider = new AutofacMvxIocProvider(Container);
        // Preferences (recent cases) are saved in the host's folder, not the user's, which other test runs share.
        var paths = (Paths)Container.Resolve<IPaths>();
        paths.UserStorageFolder = paths.MachineStorageFolder = Folder;

        var settings = new TestAppSettings(new SettingsSerializer(), App.Object);
        settings.SetDefaults();
        App.Setup(a => a.AppSettings).Returns(settings);
        App.Setup(a => a.AppMessenger).Returns(new CommunityToolkitMessenger(new Lazy<IOblaRoContext>(() => App.Object)));
        App.Setup(a => a.MainThreadDispatcher).Returns(new MainThread());
        App.Setup(a => a.LicenseStatus).Returns(new LicenseStatus(Mock.Of<ILicenseProviderInfo>(), LicenseState.Activated));
        App.Setup(a => a.Case).Returns(() => Container.Resolve<ICaseProvider>());
        App.Setup(a => a.FileManager).Returns(() => Container.Resolve<IFileManager>());
        App.Setup(a => a.Paths).Returns(() => Container.Resolve<IPaths>());
        App.Setup(a => a.CommandManager).Returns(() => Container.Resolve<ICommandManager>());
        // No media bar tab shows, so a command given no records has no selection to fall back on.
        Navigation.Setup(n => n.MediaBar.ActiveContent).Returns(() => null!);
        Manager = Container.Resolve<ICommandManager>();
        _ = Manager.Commands.All;
    }

    public async ValueTask DisposeAsync()
    {
        await App.Object.Case.CloseCase();
        Container.Dispose();
        System.Data.SQLite.SQLiteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}

/// <summary>
/// The test classes that set MvvmCross's static provider, run one at a time.
/// </summary>
[CollectionDefinition(nameof(MvxContainer))]
public sealed class MvxContainer;
