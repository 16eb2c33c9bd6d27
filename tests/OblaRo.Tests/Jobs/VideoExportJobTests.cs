using System.Diagnostics;
using Autofac;
using Moq;
using MvvmCross;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Dto;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.IO.Import;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Tests.FFmpeg;
using OblaRo.Transcripts;
using OblaRo.Utils;
using OblaRo.ViewModels;
using Xunit;

namespace OblaRo.Tests.Jobs;

/// <summary>
/// Export Video on a designation list and on its designation scenes, with the dialog's closed
/// captions, on a deposition whose video the program encodes with this machine's ffmpeg.
/// </summary>
[Collection(nameof(MvxContainer))]
public class VideoExportJobTests : OpenCaseTests
{
    /// <summary>
    /// smith.mp4, a 50-second test pattern with a tone, and beside it its transcript as an OblaRo
    /// XML file synced a line a second: two pages of 25 lines "Page P line L.". The Import command
    /// reads the file and, the found-media prompt answered Copy Files, copies the video into the case.
    /// </summary>
    private async Task ImportSyncedTranscript()
    {
        using (var ffmpeg = Process.Start(new ProcessStartInfo(FFmpegTests.Tool("ffmpeg"),
            $"-y -hide_banner -loglevel error -f lavfi -i testsrc=size=160x120:rate=10 -f lavfi -i sine=frequency=440 -t 50 -c:v libx264 -pix_fmt yuv420p -c:a aac \"{Path.Combine(Host.Folder, "smith.mp4")}\"")
            { UseShellExecute = false })!)
            ffmpeg.WaitForExit();
        var lines = Enumerable.Range(0, 50).Select(i => new TranscriptLineDto { Page = i / 25 + 1, Line = i % 25 + 1, VideoId = 1, VideoStart = i, VideoStop = i + 1,
            IsSynched = true.ToYesNo(), Text = $"Page {i / 25 + 1} line {i % 25 + 1}." }).ToArray();
        var segment = new DepositionSegmentDto { Id = 1, Filename = "smith.mp4", StopTime = 50, FirstPgLn = 101, LastPgLn = 225, TranscriptLines = lines };
        var path = Path.Combine(Host.Folder, "smith.xml");
        XmlUtil.Save(new TranscriptDto { Depositions = [new DepositionDto { DepoFirstName = "John", DepoLastName = "Smith", Date = "2020-05-01", LinesPerPage = 25, Segments = [segment] }] },
            path, Host.Container.Resolve<IFileManager>());
        var copy = new Mock<IMessageBoxViewModel>();
        copy.Setup(c => c.ShowDialog()).ReturnsAsync(DialogResult.Yes);
        Host.Navigation.Setup(n => n.CreateMessageDialog(null)).Returns(copy.Object);

        var result = await Host.Manager.Commands.Import.Execute(new ImportCommandParameter { Format = ImportFormat.TranscriptsAsXml, Paths = path.AsReadOnlyArrayOf(), Records = ReadOnlyArray<IRecord>.Empty });

        Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
    }

    /// <summary>
    /// List P-1 holding lines 1:03-1:05 and 2:10-2:12, each range added as the transcript viewer's
    /// Add Selection adds the selected lines.
    /// </summary>
    private async Task<DesignationScript> Designate()
    {
        using (var repo = await Case.Repository.OpenReadWrite())
        {
            var script = new DesignationScript(Data) { Id = "P-1", Name = "Plaintiff" };
            await repo.Insert([script]);
            var deposition = (await repo.Select<Deposition>()).Single();
            await repo.LoadChildren([deposition]);
            Assert.True(deposition.TryGetTranscriptLines(out var lines));
            foreach (var (first, last) in new[] { (103, 105), (210, 212) })
                await Host.Container.Resolve<ITranscriptToolkit>().InsertDesignationScenes(script.ChildCount, script, deposition, (await repo.Select<Highlighter>()).First(),
                    lines.Where(l => l.PageLine.PgLn >= first && l.PageLine.PgLn <= last).ToArray(), repo);
            await repo.CommitChanges();
        }
        using var read = await Case.Repository.OpenRead();
        var list = (await read.Select<DesignationScript>()).Single();
        await read.LoadChildren([list]);
        return list;
    }

    /// <summary>
    /// The platform's media provider as the commands (resolved through MvvmCross) find it, giving
    /// what the Windows one gives: ffmpeg's encoder (its encoding logs in the host's folder) and
    /// files, the probe ffprobe.
    /// </summary>
    private void EncodeWithFFmpeg()
    {
        var settings = Host.App.Object.AppSettings;
        var encoder = new FFmpegEncoderSettings { FFmpegPath = FFmpegTests.Tool("ffmpeg"), HardwareDevice = FFmpegDevices.SoftwareOnly.ToString() };
        settings.Audiovisuals.EncoderSettings = encoder;
        var scope = Mvx.IoCProvider!;
        var files = scope.Resolve<IFileManager>();
        var app = new Mock<IOblaRoContext> { DefaultValue = DefaultValue.Mock };
        app.Setup(a => a.FileManager).Returns(files);
        app.Setup(a => a.AppSettings).Returns(settings);
        app.Setup(a => a.Paths.InstallFolder).Returns(Host.Folder);
        app.Setup(a => a.Paths.Log).Returns(Path.Combine(Host.Folder, "oblaro.log"));
        var media = scope.Resolve<IMediaContext>();
        var probe = new FFprobe(new FFprobeSettings { FFprobePath = FFmpegTests.Tool("ffprobe") }, new(() => app.Object));
        Mock.Get(scope.Resolve<IAudiovisualProbe>()).Setup(p => p.GetMediaInfo(It.IsAny<string>(), It.IsAny<CancellationToken>())).Returns((string p, CancellationToken t) => probe.GetMediaInfo(p, t));
        var provider = Mock.Get(scope.Resolve<IMediaProvider>());
        provider.Setup(p => p.GetAudiovisualFile(It.IsAny<string>())).Returns((string p) => new AudiovisualFile(p, media));
        provider.Setup(p => p.GetAudiovisualEncoder()).Returns(() => new FFmpegAudiovisualEncoder(encoder, files, media, new Mock<ISystemInfo> { DefaultValue = DefaultValue.Mock }.Object, new(() => app.Object)));
    }

    /// <summary>
    /// The Video Export dialog as its view shows it, captions ticked or not and the format picked
    /// from its list, Begin Export pressed.
    /// </summary>
    private void AnswerDialog(bool captions, ClosedCaptionFormat format)
    {
        Host.Navigation.Setup(n => n.Show(It.IsAny<IDialogViewModel<DialogResult>>())).Returns(async (IDialogViewModel<DialogResult> dialog) =>
        {
            var vm = (VideoExportViewModel)dialog;
            vm.ViewAttached(new object());
            vm.ViewAppearing();
            vm.ViewAppeared();
            (vm.IncludeClosedCaptions, vm.SelectedClosedCaptionFormat) = (captions, vm.ClosedCaptionFormats.Single(f => f!.Value == format));
            Assert.True(await vm.TryClose(DialogResult.Yes));
            return vm.Result;
        });
        Host.Navigation.Setup(n => n.Close(It.IsAny<IDialogViewModel<DialogResult>>(), DialogResult.Yes)).ReturnsAsync(true);
    }

    /// <summary>
    /// Each caption's time and text, times written as WebVTT writes them.
    /// </summary>
    private static string[] Captions(string path)
    {
        var lines = File.ReadAllLines(path);
        return lines.Select((l, i) => l.Contains("-->") ? l.Replace(',', '.') + " " + lines[i + 1] : null).WhereNotNull().ToArray();
    }

    [Fact]
    public async Task Export_Video_with_captions_writes_the_designations_lines_at_their_times_beside_the_video()
    {
        await ImportSyncedTranscript();
        var script = await Designate();
        EncodeWithFFmpeg();
        string[] expected = ["00:00:00.000 --> 00:00:01.000 Page 1 line 3.", "00:00:01.000 --> 00:00:02.000 Page 1 line 4.", "00:00:02.000 --> 00:00:03.000 Page 1 line 5.",
            "00:00:03.000 --> 00:00:04.000 Page 2 line 10.", "00:00:04.000 --> 00:00:05.000 Page 2 line 11.", "00:00:05.000 --> 00:00:06.000 Page 2 line 12."];

        foreach (var (records, name, captions, format) in new (IRecord[], string, bool, ClosedCaptionFormat)[] {
            ([script], "P-1 - Plaintiff", true, ClosedCaptionFormat.SRT), ([script], "P-1 - Plaintiff", true, ClosedCaptionFormat.WebVTT),
            (script.Children.ReadOnly.ToArray(), "P-1.1", true, ClosedCaptionFormat.SRT), (script.Children.ReadOnly.ToArray(), "P-1.1", true, ClosedCaptionFormat.WebVTT),
            ([script], "P-1 - Plaintiff", false, ClosedCaptionFormat.SRT) })
        {
            var folder = Case.CasePaths.ExportsFolder;
            foreach (var file in Directory.CreateDirectory(folder).GetFiles()) file.Delete();
            AnswerDialog(captions, format);
            await Task.Delay(250);

            var result = await Host.Manager.Commands.VideoExport.Execute(new RecordCommandParameter { Records = records.AsReadOnlyArray() });

            Assert.True(result.IsCompleted, result.Status + " " + result.HandledException);
            var caption = name + format.GetExtension();
            Assert.Equal(captions ? [name + ".mp4", caption] : [name + ".mp4"], Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f));
            // The video holds the designations' six seconds, which the captions cover.
            Assert.InRange(Mvx.IoCProvider!.Resolve<IMediaContext>().AudiovisualProbe.GetMediaInfo(Path.Combine(folder, name + ".mp4")).Duration.TotalSeconds, 5.9, 6.2);
            if (captions)
                Assert.Equal(expected, Captions(Path.Combine(folder, caption)));
        }
    }
}
