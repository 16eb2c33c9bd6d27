using Moq;
using OblaRo.IO;
using OblaRo.Licensing;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using Xunit;

namespace OblaRo.Tests.OblaRoContextBase;

/// <summary>
/// OblaRo.Services's app context, the base of the platform contexts: its start checks the program's
/// assemblies before anything loads.
/// </summary>
public class OblaRoContextTests
{
    private static Lazy<T> Mocked<T>() where T : class => new(() => new Mock<T> { DefaultValue = DefaultValue.Mock }.Object);

    [Fact]
    public async Task The_start_stops_when_an_assembly_fails_its_signature_check()
    {
        var signatures = new Mock<ISignatureValidator>();
        signatures.Setup(s => s.Validate(It.IsAny<string[]>())).Returns(false);
        var navigation = new Mock<INavigationService> { DefaultValue = DefaultValue.Mock };
        var settings = new Mock<IAppSettings> { DefaultValue = DefaultValue.Mock };
        var context = new OblaRoContext(() => new Mock<IMainViewModel>().Object, new(() => settings.Object), Mocked<IMessenger>(),
            Mocked<IWorkList>(), Mocked<ICommandManager>(), Mocked<IFileManager>(), Mocked<IKeyHookService>(), Mocked<ILicenseService>(),
            Mocked<ILogger>(), Mocked<ISystemInfo>(), new(() => navigation.Object), Mocked<IPaths>(), Mocked<ILicenseActivationViewModel>(),
            Mocked<IMainThreadDispatcher>(), new(() => signatures.Object), Mocked<ICaseProvider>(), Mocked<IHelpDirectory>());

        var refusal = await Assert.ThrowsAsync<Exception>(context.Startup);

        Assert.Contains("installation is damaged", refusal.Message);
        // The core's and the context's own assemblies were the ones checked.
        signatures.Verify(s => s.Validate(It.Is<string[]>(p => p.Contains(typeof(IOblaRoContext).Assembly.Location) && p.Contains(typeof(OblaRoContext).Assembly.Location))));
        // Nothing past the check ran: no settings, no main view.
        settings.Verify(s => s.Load(), Times.Never);
        navigation.Verify(n => n.Show(It.IsAny<IWindowViewModel>()), Times.Never);
        Assert.True(context.IsStarted);
        Assert.False(context.IsLicensed);
    }
}
