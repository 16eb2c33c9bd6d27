using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Moq;
using MvvmCross;
using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.Licensing;
using OblaRo.Media.Transcripts;
using OblaRo.Models;
using OblaRo.Net;
using OblaRo.Services;
using OblaRo.Tests.Jobs;
using OblaRo.Tests.Start;
using OblaRo.Threading;
using OblaRo.ViewModels;
using Xunit;

namespace OblaRo.Tests.Services;

/// <summary>
/// The Help menu's jobs, through the commands the program registers, with the Windows program's
/// edition; the browser and the message boxes are the platform's (mocks).
/// </summary>
[Collection(nameof(MvxContainer))]
public sealed class UpdatesAndHelpTests
{
    private static List<string> RecordMessages(CaseJobHost host)
    {
        var messages = new List<string>();
        host.Navigation.Setup(n => n.CreateMessageDialog(It.IsAny<IMessageBoxConfig>())).Callback((IMessageBoxConfig config) => messages.Add(config.Message));
        return messages;
    }

    /// <summary>
    /// Help pages as a help configuration lists them, in the help directory the commands hold
    /// (MvvmCross's container holds its own).
    /// </summary>
    private static void SetHelpTopics() => Mvx.IoCProvider!.Resolve<IHelpDirectory>().SetHelpTopics(
    [
        new HelpTopicUri { HelpTopic = "OptimizeVideo", Uri = "https://help.example/optimize-video" },
        new HelpTopicUri { HelpTopic = "ContactWeb", Uri = "https://help.example/contact" },
    ]);

    [Fact]
    public async Task Check_for_updates_asks_the_update_host_and_says_when_it_cannot_check()
    {
        WindowsEdition.Init();
        await using var host = new CaseJobHost();
        var messages = RecordMessages(host);
        // The proxy reads the request and hangs up.
        using (var proxy = new Proxy())
        {
            // Help > Check for Updates, as the menu passes it.
            await host.Manager.Commands.CheckForUpdates.Execute(new CheckForUpdatesCommandParameter { NotifyIfNoUpdates = true });

            var updateHost = new Uri(string.Format(Properties.Resources.App_UpdatesUri, Constants.ReleaseTrackDefault)).Authority;
            Assert.StartsWith($"CONNECT {updateHost}:443 ", await proxy.Request.WaitAsync(TimeSpan.FromSeconds(20)));
        }
        Assert.Equal(["Unable to check for updates at this time. Please try again later." + Str.Nl2 + "See the log file for details."], messages);
    }

    [Theory]
    [InlineData("Help", "https://help.example/optimize-video")]
    [InlineData("Contact", "https://help.example/contact")]
    public async Task A_help_topic_and_contact_open_their_online_pages_in_the_browser(string action, string page)
    {
        WindowsEdition.Init();
        await using var host = new CaseJobHost();
        SetHelpTopics();
        var commands = host.Manager.Commands;

        // The Optimize Media dialog's Help button, for a video; or Help > Contact.
        await (action == "Help"
            ? commands.ShowHelpTopic.Execute(new ShowHelpTopicCommandParameter { Topic = HelpTopic.OptimizeVideo })
            : commands.ContactOblaRo.Execute());

        host.Navigation.Verify(n => n.OpenInBrowser(page, It.IsAny<IExecutionStatus>()), Times.Once);
    }

    [Fact]
    public async Task Without_the_online_features_help_topics_are_off_contact_is_offline_and_no_update_is_asked_for()
    {
        // The edition's licence providers alone, as WindowsSkuInfo listed them before.
        WindowsEdition.Init(WindowsEdition.Features.Where(f => f.ToString().StartsWith("Licensing_Provider_")).ToArray());
        await using var host = new CaseJobHost();
        var messages = RecordMessages(host);
        SetHelpTopics();

        Assert.False(host.Manager.Commands.ShowHelpTopic.CanExecute(new ShowHelpTopicCommandParameter { Topic = HelpTopic.OptimizeVideo }));
        await host.Manager.Commands.ContactOblaRo.Execute();
        await host.Manager.Commands.CheckForUpdates.Execute(new CheckForUpdatesCommandParameter { NotifyIfNoUpdates = true });

        host.Navigation.Verify(n => n.OpenInBrowser(Properties.Resources.About_ContactUrl, It.IsAny<IExecutionStatus>()), Times.Once);
        Assert.Equal(["No updates are available at this time."], messages);
    }

    /// <summary>
    /// The program's start (the Start tests' container, the Windows edition) with its requests sent
    /// through a proxy on this machine, which answers the first with <paramref name="body"/>; gives
    /// the request's first line.
    /// </summary>
    private static async Task<string?> StartServing(StartJobTests start, string body, Action? answering = null)
    {
        using var proxy = new Proxy(body, answering);
        await start.Start();
        return await proxy.Request.WaitAsync(TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task The_start_loads_the_help_configuration_whose_pages_help_and_the_help_center_open()
    {
        var config = new HelpConfig { ServerStatus = ServerStatus.Flag_Status_Known | ServerStatus.Flag_Status_Unreachable | ServerStatus.Flag_Server_LicenseActivation };
        config.Help.Add(new HelpTopicUri { HelpTopic = "OptimizeVideo", Uri = "https://help.example/optimize-video" });
        config.Help.Add(new HelpTopicUri { HelpTopic = "OnlineHelpCenter", Uri = "https://help.example/center" });
        using var start = new StartJobTests();
        var request = await StartServing(start, new OblaRo.IO.Formats.JsonSerializer().Serialize(config));
        var app = Mvx.IoCProvider!.Resolve<IOblaRoContext>();
        var commands = app.CommandManager.Commands;
        // The Optimize Media dialog, for a video.
        var optimize = Assert.IsType<OptimizeMediaViewModel>(Mvx.IoCProvider.Resolve<IOptimizeMediaViewModel>());
        optimize.OptimizerParameters = new AudiovisualOptimizerParameters();
        optimize.ViewAttached(new object());
        optimize.ViewAppearing();
        await Poll.Until(() => commands.ShowHelpTopic.CanExecute(optimize.HelpTopicParameter));

        // Its Help button, and Help > Online Help Center.
        await commands.ShowHelpTopic.Execute(optimize.HelpTopicParameter);
        // Past the commands' repeat delay (the help center opens its page through Show Help Topic).
        await Task.Delay(250);
        await commands.ShowOnlineHelpCenter.Execute();

        Assert.StartsWith($"CONNECT {new Uri(Properties.Resources.App_HelpConfigUri).Authority}:443 ", request);
        var navigation = Mock.Get(Mvx.IoCProvider.Resolve<INavigationService>());
        navigation.Verify(n => n.OpenInBrowser("https://help.example/optimize-video", It.IsAny<IExecutionStatus>()), Times.Once);
        navigation.Verify(n => n.OpenInBrowser("https://help.example/center", It.IsAny<IExecutionStatus>()), Times.Once);
        Assert.Equal(config.ServerStatus, app.ServerStatus);
    }

    [Fact]
    public async Task An_unreadable_help_configuration_is_logged_and_leaves_the_topics_off_and_the_help_center_on_the_support_page()
    {
        // What is logged once the proxy answers (the start gives the log its own logger before).
        var errors = new ConcurrentQueue<LogMessage>();
        var logger = new Mock<ILogger>();
        logger.Setup(l => l.IsEnabled(LogLevel.Error, It.IsAny<LogAspect?>())).Returns(true);
        logger.Setup(l => l.Message(It.IsAny<LogMessage>(), It.IsAny<bool>())).Callback((LogMessage m, bool _) => errors.Enqueue(m)).Returns(Task.CompletedTask);
        try
        {
            using var start = new StartJobTests();
            await StartServing(start, "<html>Service unavailable</html>", () => Log.Initialize(logger.Object));
            await Poll.Until(() => errors.Any(e => e.Details?.Contains("System.Text.Json") == true));
            var commands = Mvx.IoCProvider!.Resolve<IOblaRoContext>().CommandManager.Commands;

            Assert.Contains(errors, e => e.Details?.Contains("System.Text.Json") == true);
            Assert.False(commands.ShowHelpTopic.CanExecute(new ShowHelpTopicCommandParameter { Topic = HelpTopic.OptimizeVideo }));
            await commands.ShowOnlineHelpCenter.Execute();
            Mock.Get(Mvx.IoCProvider.Resolve<INavigationService>()).Verify(n => n.OpenInBrowser(Properties.Resources.App_SupportUri, It.IsAny<IExecutionStatus>()), Times.Once);
        }
        finally
        {
            Log.Initialize(Mock.Of<ILogger>());
        }
    }

    [Fact]
    public async Task About_in_the_help_menu_shows_the_licence_information_of_the_licence_service()
    {
        using var start = new StartJobTests();
        await start.Start();

        // Help > About OblaRo (MenuView.HandleAboutClick), and the dialog's view appearing.
        Mvx.IoCProvider!.Resolve<IMenuViewModel>().ShowAbout();
        var about = Assert.IsType<AboutViewModel>(Mvx.IoCProvider.Resolve<IAboutViewModel>());
        Mock.Get(Mvx.IoCProvider.Resolve<INavigationService>()).Verify(n => n.Show<DialogResult>(about), Times.Once);
        about.ViewAttached(new object());
        about.ViewAppearing();
        about.ViewAppeared();

        // The stand-ins refused: no licence.
        var info = Mvx.IoCProvider.Resolve<ILicenseService>().Status.GetInfo(out _);
        Assert.Equal("Not Licensed.", Assert.Single(info).Value);
        Assert.Equal(info, about.LicenseInfo.ToDictionary(o => o!.Name, o => o!.Value));
        Assert.False(about.IsExpired);
    }

    /// <summary>
    /// Points the program's web requests at a proxy on this machine until disposed. The proxy reads
    /// the first request's head and answers it with a body, or hangs up.
    /// </summary>
    private sealed class Proxy : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly IWebProxy? _systemProxy = WebRequest.DefaultWebProxy;
        private readonly RemoteCertificateValidationCallback? _systemValidation = ServicePointManager.ServerCertificateValidationCallback;
        private readonly X509Certificate2 _certificate;

        /// <param name="body">The answer, in the tunnel the request asks for, over TLS with a
        /// certificate made here, which the program's requests accept meanwhile; none: it hangs up.</param>
        /// <param name="answering">Runs as the proxy answers.</param>
        public Proxy(string? body = null, Action? answering = null)
        {
            using var key = ECDsa.Create();
            _certificate = new CertificateRequest("CN=proxy", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            ServicePointManager.ServerCertificateValidationCallback = (_, c, _, _) => c?.GetCertHashString() == _certificate.GetCertHashString();
            _listener.Start();
            Request = Task.Run(async () =>
            {
                using var client = await _listener.AcceptTcpClientAsync();
                var line = await ReadHead(client.GetStream());
                if (body != null)
                {
                    answering?.Invoke();
                    await Answer(client.GetStream(), body);
                }
                return line;
            });
            WebRequest.DefaultWebProxy = new WebProxy($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}");
        }

        /// <summary>
        /// The first line of the request the proxy got, once answered.
        /// </summary>
        public Task<string?> Request { get; }

        private async Task Answer(Stream stream, string body)
        {
            await stream.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
            using var tls = new SslStream(stream);
            await tls.AuthenticateAsServerAsync(_certificate);
            await ReadHead(tls);
            var content = Encoding.UTF8.GetBytes(body);
            await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n"));
            await tls.WriteAsync(content);
        }

        /// <summary>
        /// Reads a request's head (the client sends nothing more until answered) and gives its first line.
        /// </summary>
        private static async Task<string?> ReadHead(Stream stream)
        {
            var reader = new StreamReader(stream);
            var first = await reader.ReadLineAsync();
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
            return first;
        }

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = _systemProxy;
            ServicePointManager.ServerCertificateValidationCallback = _systemValidation;
            _listener.Stop();
            _certificate.Dispose();
        }
    }
}
