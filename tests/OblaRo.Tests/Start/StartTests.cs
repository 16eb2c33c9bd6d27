using Autofac;
using Autofac.Core;
using Autofac.Core.Activators.Delegate;
using Autofac.Core.Lifetime;
using Autofac.Core.Registration;
using Moq;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.ViewModels;
using Xunit;

namespace OblaRo.Tests.Start;

/// <summary>
/// The program's container as its setup builds it (SetupBase.RegisterServices: the core's
/// registration scanning over the parts' assemblies), here over the netstandard2.0 parts; what
/// only the WPF parts register is served as mocks.
/// </summary>
public class StartTests
{
    private sealed class PlatformMocks : IRegistrationSource
    {
        public bool IsAdapterForIndividualComponents => false;

        public IEnumerable<IComponentRegistration> RegistrationsFor(Service service, Func<Service, IEnumerable<Autofac.Core.ServiceRegistration>> registrationAccessor)
        {
            if (service is not TypedService { ServiceType: { IsInterface: true } type } || type.ContainsGenericParameters || registrationAccessor(service).Any())
                return [];

            var activator = new DelegateActivator(type, (_, _) =>
            {
                var mock = (Mock)Activator.CreateInstance(typeof(Mock<>).MakeGenericType(type))!;
                mock.DefaultValue = DefaultValue.Mock;
                return mock.Object;
            });
            return [new ComponentRegistration(Guid.NewGuid(), activator, new RootScopeLifetime(), InstanceSharing.Shared,
                InstanceOwnership.OwnedByLifetimeScope, [service], new Dictionary<string, object?>())];
        }
    }

    [Fact]
    public void The_setup_container_resolves_the_app_context_and_the_main_view_model()
    {
        var assemblies = new[]
        {
            typeof(OblaRo.ServiceRegistration).Assembly,            // OblaRo.Lib
            typeof(Media.IFFmpegAudiovisualEncoder).Assembly,        // OblaRo_FFmpeg
            typeof(Media.TextSharpPdfDocument).Assembly,             // OblaRo_iTextSharp
            typeof(DocXReportingEngine).Assembly,                    // OblaRo_DocX
            typeof(OblaRoContext).Assembly,                          // OblaRo.Services
        };
        var builder = new ContainerBuilder();
        builder.Register(assemblies.AsReadOnlyArray());
        builder.RegisterSource(new PlatformMocks());
        using var container = builder.Build();

        var context = container.Resolve<IOblaRoContext>();
        var main = container.Resolve<IMainViewModel>();

        Assert.IsType<OblaRoContext>(context);
        Assert.Same(context, container.Resolve<IOblaRoContext>());
        Assert.IsType<MainViewModel>(main);
        Assert.Same(main, container.Resolve<IMainViewModel>());
        // The app start the core's App registers for the context: not started until it runs.
        Assert.False(new AppStart(context).IsStarted);
    }
}
