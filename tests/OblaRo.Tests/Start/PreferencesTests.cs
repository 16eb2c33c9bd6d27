/*
 * Checks that a preferences file the app cannot read is overwritten with default settings only
 * when the user confirms the reset. Each test case writes an unreadable file into its own
 * temporary folder. It then uses Build to make a reset-settings command from a container that
 * scans the core assembly, with a mocked context, file manager and dialogs, and runs that command.
 * Build is called again to get fresh default settings for the comparison, and Dispose removes the
 * folder.
 */
using Autofac;
using Moq;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Dto;
using OblaRo.IO;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Utils;
using OblaRo.ViewModels;
using Xunit;

namespace OblaRo.Tests.Start;

/// <summary>
/// What the Preferences Utility's context does with a preferences file it can't use: its Reset
/// Preferences answer runs the core's Reset Settings command, which writes the defaults over the
/// file (the context itself is WPF-only).
/// </summary>
public class PreferencesTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each theory row, so each row gets its own folder; the "N"
    /// format leaves out the hyphens.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "oblaro-prefs-" + Guid.NewGuid().ToString("N"));

    private string LocalSettings => Path.Combine(_folder, "preferences.xml");

    [Theory]
    [InlineData(DialogResult.Yes, true)]
    [InlineData(DialogResult.No, false)]
    public async Task Reset_writes_the_defaults_over_a_bad_preferences_file_only_when_confirmed(DialogResult answer, bool reset)
    {
        Directory.CreateDirectory(_folder);
        // This exact text is checked again when the reset is declined, to prove the file was left
        // untouched.
        File.WriteAllText(LocalSettings, "not xml");
        var (command, settings) = Build(answer);
        // The in-memory settings now differ from the defaults, so the later equivalence check
        // passes only if the written file holds the defaults and not these settings.
        settings.Database.AutoOptimizeOnOpen = !settings.Database.AutoOptimizeOnOpen;

        var result = await command.Execute();

        // The command completes only on Yes; on No, IsCompleted is false.
        Assert.Equal(reset, result.IsCompleted);
        if (!reset)
        {
            Assert.Equal("not xml", File.ReadAllText(LocalSettings));
            return;
        }
        // This Build is used only for a fresh defaulted settings object to load the file into; its
        // command is discarded.
        var (_, loaded) = Build(answer);
        XmlUtil.Load<AppSettingsDto>(LocalSettings).CopyTo(loaded);
        var (_, defaults) = Build(answer);
        Assert.True(loaded.IsEquivalent(defaults));
    }

    /// <summary>
    /// Each call makes new mocks and a new container; the returned settings are the same instance
    /// the mocked context returns as AppSettings.
    /// </summary>
    private (IResetSettingsCommand Command, AppSettings Settings) Build(DialogResult answer)
    {
        var paths = new Mock<IPaths>();
        paths.Setup(p => p.LocalSettings).Returns(LocalSettings);
        // Neither default-settings file is ever created, so IsFile reports false for both.
        paths.Setup(p => p.DefaultSettingsMachine).Returns(Path.Combine(_folder, "none-machine.xml"));
        paths.Setup(p => p.DefaultSettingsUser).Returns(Path.Combine(_folder, "none-user.xml"));
        var fileManager = new Mock<IFileManager>();
        fileManager.Setup(f => f.Paths).Returns(paths.Object);
        fileManager.Setup(f => f.IsFile(It.IsAny<string>())).Returns<string>(File.Exists);
        fileManager.Setup(f => f.EnsureFolder(It.IsAny<string>())).Callback<string>(p => Directory.CreateDirectory(p));
        // Replace copies the source over the destination and then deletes the source; the third
        // argument is ignored.
        fileManager.Setup(f => f.Replace(It.IsAny<string>(), It.IsAny<string>(), It.IsAny<string>()))
            .Callback<string, string, string>((source, destination, _) => { File.Copy(source, destination, true); File.Delete(source); });

        // DefaultValue.Mock makes members that are not set up return mocks instead of null.
        var app = new Mock<IOblaRoContext> { DefaultValue = DefaultValue.Mock };
        app.Setup(a => a.Paths).Returns(paths.Object);
        app.Setup(a => a.FileManager).Returns(fileManager.Object);
        var settings = new TestAppSettings(new SettingsSerializer(), app.Object);
        settings.SetDefaults();
        app.Setup(a => a.AppSettings).Returns(settings);
        app.Setup(a => a.AppMessenger).Returns(new CommunityToolkitMessenger(new Lazy<IOblaRoContext>(() => app.Object)));

        // The confirmation and the notices come from the platform's message dialogs.
        var navigation = new Mock<INavigationService> { DefaultValue = DefaultValue.Mock };
        // Every dialog the command creates answers with the same result, whether it is the
        // confirmation or a notice.
        navigation.Setup(n => n.CreateMessageDialog(It.IsAny<IMessageBoxConfig>())).Returns(() =>
        {
            var dialog = new Mock<IMessageBoxViewModel> { DefaultValue = DefaultValue.Mock };
            dialog.Setup(d => d.ShowDialog()).ReturnsAsync(answer);
            return dialog.Object;
        });

        var builder = new ContainerBuilder();
        builder.Register(ReadOnlyArray.AsReadOnlyArray(new[] { typeof(OblaRo.ServiceRegistration).Assembly }));
        builder.Register(_ => app.Object).As<IOblaRoContext>().SingleInstance();
        builder.Register(_ => navigation.Object).As<INavigationService>().SingleInstance();
        builder.Register(_ => Mock.Of<OblaRo.Threading.IWorkList>()).As<OblaRo.Threading.IWorkList>().SingleInstance();
        builder.Register(_ => Mock.Of<ICommandManager>()).As<ICommandManager>().SingleInstance();
        return (builder.Build().Resolve<IResetSettingsCommand>(), settings);
    }

    public void Dispose()
    {
        // The check lets Dispose run even when the test never created the folder.
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }
}
