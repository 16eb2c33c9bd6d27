using System.Net;
using System.Net.Sockets;
using Moq;
using MvvmCross;
using OblaRo.Commands;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Tests.Jobs;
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
    /// Help pages as a help configuration would list them (nothing in the program loads one yet),
    /// in the help directory the commands hold (MvvmCross's container holds its own).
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
        // The requests go through a proxy on this machine, which reads the request and hangs up.
        using var proxy = new TcpListener(IPAddress.Loopback, 0);
        proxy.Start();
        var request = Task.Run(async () =>
        {
            using var client = await proxy.AcceptTcpClientAsync();
            return await new StreamReader(client.GetStream()).ReadLineAsync();
        });
        var systemProxy = WebRequest.DefaultWebProxy;
        WebRequest.DefaultWebProxy = new WebProxy($"http://127.0.0.1:{((IPEndPoint)proxy.LocalEndpoint).Port}");
        try
        {
            // Help > Check for Updates, as the menu passes it.
            await host.Manager.Commands.CheckForUpdates.Execute(new CheckForUpdatesCommandParameter { NotifyIfNoUpdates = true });
        }
        finally
        {
            WebRequest.DefaultWebProxy = systemProxy;
        }

        var updateHost = new Uri(string.Format(Properties.Resources.App_UpdatesUri, Constants.ReleaseTrackDefault)).Authority;
        Assert.StartsWith($"CONNECT {updateHost}:443 ", await request.WaitAsync(TimeSpan.FromSeconds(20)));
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
}
