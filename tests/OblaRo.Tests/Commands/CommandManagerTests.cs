using Autofac;
using Autofac.Core;
using Autofac.Core.Activators.Delegate;
using Autofac.Core.Lifetime;
using Autofac.Core.Registration;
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
    public class TestCommandManager(Lazy<ICommands> commands, Func<IHotkey> hotkeyFactory, Func<string, IHotkey> stringHotkeyFactory,
        Lazy<ICommandContext> commandContext, Lazy<IOblaRoContext> oblaRoContext)
        : CommandManager(commands, hotkeyFactory, stringHotkeyFactory, commandContext, oblaRoContext);

    /// <summary>
    /// A mock for each interface nothing registers, commands excepted.
    /// </summary>
    private sealed class PlatformMocks : IRegistrationSource
    {
        public bool IsAdapterForIndividualComponents => false;

        public IEnumerable<IComponentRegistration> RegistrationsFor(Service service, Func<Service, IEnumerable<Autofac.Core.ServiceRegistration>> registrationAccessor)
        {
            if (service is not TypedService { ServiceType: { IsInterface: true } type } || type.ContainsGenericParameters
                || typeof(ICommand).IsAssignableFrom(type) || registrationAccessor(service).Any())
                return [];

            var activator = new DelegateActivator(type, (_, _) => ((Mock)Activator.CreateInstance(typeof(Mock<>).MakeGenericType(type))!).Object);
            return [new ComponentRegistration(Guid.NewGuid(), activator, new RootScopeLifetime(), InstanceSharing.Shared,
                InstanceOwnership.OwnedByLifetimeScope, [service], new Dictionary<string, object?>())];
        }
    }

    /// <summary>
    /// The settings as a platform part makes them (AppSettings is completed by each platform).
    /// </summary>
    private sealed class PlatformSettings(ISettingsSerializer serializer, IOblaRoContext context) : AppSettings(serializer, context)
    {
        public override AppSettings CloneEmpty() => new PlatformSettings(Serializer, OblaRoContext);
    }

    private static (ICommandManager Manager, Mock<IOblaRoContext> App, Mock<ICaseProvider> Case) Build()
    {
        var app = new Mock<IOblaRoContext>();
        var caseProvider = new Mock<ICaseProvider>();
        app.Setup(a => a.Case).Returns(caseProvider.Object);
        app.Setup(a => a.AppSettings).Returns(new PlatformSettings(new SettingsSerializer(), app.Object));
        app.Setup(a => a.AppMessenger).Returns(new CommunityToolkitMessenger(new Lazy<IOblaRoContext>(() => app.Object)));

        var builder = new ContainerBuilder();
        builder.Register(ReadOnlyArray.AsReadOnlyArray(new[] { typeof(OblaRo.ServiceRegistration).Assembly }));
        builder.RegisterType<TestCommandManager>().As<ICommandManager>().SingleInstance();
        // A single instance built by the container, as the context's own registration is (the
        // provider carries registrations into a new container, which a provided instance can't survive).
        builder.Register(_ => app.Object).As<IOblaRoContext>().SingleInstance();
        builder.RegisterSource(new PlatformMocks());
        Mvx.IoCProvider = new AutofacMvxIocProvider(builder.Build());

        return (Mvx.IoCProvider.Resolve<ICommandManager>(), app, caseProvider);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Exit_closes_the_case_before_shutting_down_and_stops_when_the_case_stays(bool caseCloses)
    {
        var (manager, app, caseProvider) = Build();
        caseProvider.Setup(c => c.CloseCase()).ReturnsAsync(caseCloses);

        var exit = manager.Commands.Get<IExitCommand>();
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
        caseProvider.Setup(c => c.CloseCase()).ReturnsAsync(false);
        var exit = manager.Commands.Exit;

        await exit.Execute();
        var second = await exit.Execute();

        Assert.True(second.IsCancelled);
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
        caseProvider.Setup(c => c.TryHold(out caseContext)).Returns(caseOpen);

        Assert.Equal(expected, manager.Commands.EditHighlighters.CanExecute());
    }
}
