/*
 * Each test builds a new container from the core assembly's registrations plus mocks, then runs
 * commands through the manager it resolves. Build assigns the static Mvx.IoCProvider, so these
 * tests share global state. That is why the class belongs to the MvxContainer collection, whose
 * tests xUnit runs one at a time. Before running a command, a test sets up the mocks that Build
 * returns: CloseCase for Exit, and the licence status and TryHold for case-scoped commands.
 */
using Autofac;
using Autofac.Extras.MvvmCross;
using Moq;
using MvvmCross;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.Licensing;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Settings;
using Xunit;

namespace OblaRo.Tests.Commands;

/// <summary>
/// The command manager and its registry in the container the core's registrations build; what the
/// platform part adds (app context, navigation, dialogs) is served as mocks.
/// </summary>
[Collection(nameof(Jobs.MvxContainer))]
public class CommandManagerTests
{
    /// <summary>
    /// Returns the context and case mocks along with the manager, so a test can set them up and
    /// verify them after the container is built.
    /// </summary>
    private static (ICommandManager Manager, Mock<IOblaRoContext> App, Mock<ICaseProvider> Case) Build()
    {
        var app = new Mock<IOblaRoContext>();
        var caseProvider = new Mock<ICaseProvider>();
        app.Setup(a => a.Case).Returns(caseProvider.Object);
        app.Setup(a => a.AppSettings).Returns(new TestAppSettings(new SettingsSerializer(), app.Object));
        app.Setup(a => a.AppMessenger).Returns(new CommunityToolkitMessenger(new Lazy<IOblaRoContext>(() => app.Object)));

        var builder = new ContainerBuilder();
        // Registers the core assembly, wrapped as a read-only array, as an instance that the
        // container hands to any component resolving that type.
        builder.Register(ReadOnlyArray.AsReadOnlyArray(new[] { typeof(OblaRo.ServiceRegistration).Assembly }));
        builder.RegisterType<TestCommandManager>().As<ICommandManager>().SingleInstance();
        // A single instance built by the container, as the context's own registration is (the
        // provider carries registrations into a new container, which a provided instance can't survive).
        builder.Register(_ => app.Object).As<IOblaRoContext>().SingleInstance();
        // Adds a registration source that serves mocks for the platform services no registration
        // covers.
        builder.RegisterSource(new PlatformMocks(skipCommands: true));
        // Replaces the static provider, so each Build discards the previous test's container.
        Mvx.IoCProvider = new AutofacMvxIocProvider(builder.Build());

        return (Mvx.IoCProvider.Resolve<ICommandManager>(), app, caseProvider);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Exit_closes_the_case_before_shutting_down_and_stops_when_the_case_stays(bool caseCloses)
    {
        var (manager, app, caseProvider) = Build();
        // When CloseCase returns false, Exit must stop there: the result is cancelled and
        // Shutdown(true) is never called.
        caseProvider.Setup(c => c.CloseCase()).ReturnsAsync(caseCloses);

        var exit = manager.Commands.Get<IExitCommand>();
        // Looking the command up by its interface and reading the Exit property must give one and
        // the same instance.
        Assert.Same(exit, manager.Commands.Exit);

        var result = await exit.Execute();

        Assert.Equal(caseCloses, result.IsCompleted);
        Assert.Equal(!caseCloses, result.IsCancelled);
        app.Verify(a => a.Shutdown(true), caseCloses ? Times.Once() : Times.Never());
    }

    [Fact]
    public async Task A_second_run_within_the_repeat_delay_is_cancelled_without_running()
    {
        var (manager, _, caseProvider) = Build();
        // CloseCase returns false, so the first run ends without shutting down and the same
        // command can be run again at once.
        caseProvider.Setup(c => c.CloseCase()).ReturnsAsync(false);
        var exit = manager.Commands.Exit;

        await exit.Execute();
        var second = await exit.Execute();

        Assert.True(second.IsCancelled);
        // CloseCase was called only once, which shows that the second run was cancelled before it
        // reached the case.
        caseProvider.Verify(c => c.CloseCase(), Times.Once());
    }

    [Theory]
    [InlineData(false, true, false)]
    [InlineData(true, false, false)]
    [InlineData(true, true, true)]
    public void A_case_scoped_command_runs_only_with_an_open_case_and_an_active_licence(bool caseOpen, bool licensed, bool expected)
    {
        var (manager, app, caseProvider) = Build();
        app.Setup(a => a.LicenseStatus).Returns(new LicenseStatus(Mock.Of<ILicenseProviderInfo>(), licensed ? LicenseState.Activated : LicenseState.Unknown));
        ICaseContext? caseContext = caseOpen ? Mock.Of<ICaseContext>() : null;
        // Moq returns the out value the variable held at setup, so the no-case row pairs a null
        // context with false.
        caseProvider.Setup(c => c.TryHold(out caseContext)).Returns(caseOpen);

        // Only the row with both an open case and an activated licence may execute; either one
        // missing gives false.
        Assert.Equal(expected, manager.Commands.EditHighlighters.CanExecute());
    }
}
