using Autofac;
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
        builder.RegisterSource(new PlatformMocks(skipCommands: false, DefaultValue.Mock));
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
