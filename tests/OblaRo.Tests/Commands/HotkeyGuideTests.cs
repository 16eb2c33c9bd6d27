using System.Text;
using Autofac;
using iTextSharp.text.pdf;
using Moq;
using OblaRo.IO;
using OblaRo.Tests.Jobs;
using Xunit;

namespace OblaRo.Tests.Commands;

/// <summary>
/// Export's Create Hotkey Guide, through the command the program registers and the guide generator
/// the iTextSharp part registers.
/// </summary>
[Collection(nameof(MvxContainer))]
public class HotkeyGuideTests : IAsyncLifetime
{
    private readonly CaseJobHost _host = new();

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync() => await _host.DisposeAsync();

    [Fact]
    public async Task The_guide_lists_a_command_with_its_hotkey_and_opens()
    {
        // The commands' hotkeys are the host's stand-ins: made "none" here, New Case alone has a key.
        foreach (var hotkey in _host.Manager.Commands.All.Select(c => c.Hotkey).OfType<IHotkey>().Distinct())
            Mock.Get(hotkey).Setup(h => h.IsNone).Returns(true);
        _host.Manager.Commands.NewCase.Hotkey = Mock.Of<IHotkey>(h => h.DisplayName == "Ctrl+N");
        _host.App.Object.AppSettings.General.TempFolderPath = _host.Folder;
        // The program makes its temp folder at start.
        var files = _host.Container.Resolve<IFileManager>();
        Directory.CreateDirectory(files.Paths.TempFolder);

        var result = await _host.Manager.Commands.CreateHotkeyCard.Execute();

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
        var pdf = Directory.GetFiles(files.Paths.TempFolder, "*.pdf").Single();
        Mock.Get(files).Verify(f => f.OpenInDefaultApp(pdf));
        var reader = new PdfReader(pdf);
        string text;
        try { text = Encoding.Latin1.GetString(reader.GetPageContent(1)); }
        finally { reader.Close(); }
        Assert.Equal(["(Hotkey Guide)", "(General)", "(New Case)", "(Ctrl+N)"],
            new[] { "(Hotkey Guide)", "(General)", "(New Case)", "(Ctrl+N)", "(Open Case)" }.Where(text.Contains));
    }
}
