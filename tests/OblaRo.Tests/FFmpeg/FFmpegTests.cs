/*
 * Runs the probe and the encoder on real files in a temp folder that belongs to this test
 * instance. The constructor wires together a FileManager that runs its real code, default settings
 * with the software-only encoder, and a media context whose probe is a real FFprobe. Each test
 * makes its input with ffmpeg and then checks the output's streams, duration or bytes. Members of
 * the context mocks that are not set up return mocks, so only the paths, settings, file manager,
 * probe and file lookup are real.
 */
using System.Diagnostics;
using Moq;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using Xunit;

namespace OblaRo.Tests.FFmpeg;

/// <summary>
/// The FFmpeg part as the program runs it: the probe and the encoder start this machine's ffprobe
/// and ffmpeg (found on PATH; .ci/run installs them where they are missing).
/// </summary>
public class FFmpegTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("ffmpeg").FullName;
    private readonly Mock<IMediaContext> _media = new() { DefaultValue = DefaultValue.Mock };
    private readonly Mock<IOblaRoContext> _app = new() { DefaultValue = DefaultValue.Mock };
    /// <summary>
    /// The hardware device is stored as the name of the enum member.
    /// </summary>
    private readonly FFmpegEncoderSettings _encoder = new() { FFmpegPath = Tool("ffmpeg"), HardwareDevice = FFmpegDevices.SoftwareOnly.ToString() };

    public FFmpegTests()
    {
        // CallBase = true runs FileManager's real code for every member not set up. The lazy
        // wrappers put off reading the contexts, so the file manager can be built before the mocks
        // it refers to are set up.
        var files = new Mock<FileManager>(new Mock<IWorkList>().Object, new Lazy<INavigationService>(() => null!),
            new Lazy<IMediaContext>(() => _media.Object), new Lazy<IOblaRoContext>(() => _app.Object)) { CallBase = true };
        var settings = new TestAppSettings(new SettingsSerializer(), _app.Object);
        settings.SetDefaults();
        // As the Windows settings make them, with the device option "None": this machine has no
        // NVIDIA, Intel or Media Foundation encoder.
        settings.Audiovisuals.EncoderSettings = _encoder;
        _app.Setup(a => a.FileManager).Returns(files.Object);
        _app.Setup(a => a.AppSettings).Returns(settings);
        // The install folder and the log both point into the temp folder, so Dispose removes what
        // the tools write there.
        _app.Setup(a => a.Paths.InstallFolder).Returns(_folder);
        _app.Setup(a => a.Paths.Log).Returns(Path.Combine(_folder, "oblaro.log"));
        _media.Setup(m => m.FileManager).Returns(files.Object);
        _media.Setup(m => m.AppSettings).Returns(settings);
        _media.Setup(m => m.AudiovisualProbe).Returns(new FFprobe(new FFprobeSettings { FFprobePath = Tool("ffprobe") }, new(() => _app.Object)));
        // Each requested path gets a new AudiovisualFile over the same media context.
        _media.Setup(m => m.MediaProvider.GetAudiovisualFile(It.IsAny<string>())).Returns((string p) => new AudiovisualFile(p, _media.Object));
    }

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Joins each PATH folder with the bare tool name and takes the first that exists as a file. If
    /// none exists, First throws InvalidOperationException and the test fails at that point.
    /// </summary>
    internal static string Tool(string name)
        => Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator)
               .Select(d => Path.Combine(d, name)).First(File.Exists);

    /// <summary>
    /// A clip the test makes with ffmpeg: 320x240 test pattern with a tone, 3 seconds.
    /// </summary>
    private string MakeClip()
    {
        var path = Path.Combine(_folder, "clip.mp4");
        // lavfi makes the test pattern and a 440 Hz tone without any input file. Because -t 3
        // comes after both inputs, it limits the output. -y overwrites clip.mp4 if a test calls
        // this again.
        using var ffmpeg = Process.Start(new ProcessStartInfo(Tool("ffmpeg"),
            $"-y -hide_banner -loglevel error -f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine=frequency=440 -t 3 -c:v libx264 -pix_fmt yuv420p -c:a aac \"{path}\"")
            { UseShellExecute = false })!;
        ffmpeg.WaitForExit();
        // A nonzero exit code fails the test here, before the probe runs on a broken clip.
        Assert.Equal(0, ffmpeg.ExitCode);
        return path;
    }

    [Fact]
    public void FFprobe_reads_the_streams_of_a_clip()
    {
        var info = _media.Object.AudiovisualProbe.GetMediaInfo(MakeClip());

        Assert.True(info.HasAudio);
        Assert.Equal(new SizeI(320, 240), info.VideoStream.Resolution);
        // The range allows for container and audio timing around the 3 seconds that were asked
        // for.
        Assert.InRange(info.Duration.TotalSeconds, 2.9, 3.1);
    }

    [Fact]
    public void FFprobe_refuses_a_file_that_is_not_media()
    {
        var path = Path.Combine(_folder, "notes.mp4");
        // Plain text under a .mp4 name: the probe must refuse it by its content, with a message
        // naming exit code 1.
        File.WriteAllText(path, "Deposition notes");

        var x = Assert.Throws<Exception>(() => _media.Object.AudiovisualProbe.GetMediaInfo(path));
        Assert.Contains("code 1", x.Message);
    }

    [Fact]
    public async Task The_encoder_cuts_a_range_of_a_clip_into_a_new_video()
    {
        var clip = MakeClip();
        var output = Path.Combine(_folder, "cut.mp4");
        var encoder = new FFmpegAudiovisualEncoder(_encoder, _app.Object.FileManager,
            _media.Object, new Mock<ISystemInfo> { DefaultValue = DefaultValue.Mock }.Object, new(() => _app.Object));

        var parameters = new AudiovisualEncodingParameters { VideoEncoding = VideoCodec.H264, AudioEncoding = AudioCodec.Aac };

        // The range from 1 s to 2 s should give about one second of video; the bounds allow 0.1 s
        // below and 0.2 s above.
        await encoder.EncodeVideo(clip, new TimeRange(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)), output, parameters, ExecutionStatus.None);

        var info = _media.Object.AudiovisualProbe.GetMediaInfo(output);
        Assert.True(info.HasAudio);
        Assert.NotNull(info.VideoStream);
        Assert.InRange(info.Duration.TotalSeconds, 0.9, 1.2);
    }

    /// <summary>
    /// Audio for Whisper sync cut from a range that runs past the clip's end: the range kept is the
    /// part the clip holds, on the clip's timeline.
    /// </summary>
    [Fact]
    public async Task Audio_prepared_for_transcription_keeps_the_part_of_the_range_the_clip_holds()
    {
        var clip = MakeClip();
        _media.Setup(m => m.MediaProvider.GetAudiovisualEncoder()).Returns(new FFmpegAudiovisualEncoder(_encoder, _app.Object.FileManager,
            _media.Object, new Mock<ISystemInfo> { DefaultValue = DefaultValue.Mock }.Object, new(() => _app.Object)));
        var whisper = new WhisperTranscriber(new TranscriberSettings(), _media.Object, new(() => _app.Object));

        // The range asked for, 2 s to 10 s, runs past the clip's 3-second end. Begin stays at 2 s,
        // and End is cut to about 3 s.
        var source = await whisper.PrepareAudio(clip, Path.Combine(_folder, "sync.wav"), new TimeRange(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10)), ExecutionStatus.None);

        Assert.Equal(TimeSpan.FromSeconds(2), source.Range.Begin);
        Assert.InRange(source.Range.End.TotalSeconds, 2.9, 3.1);
    }

    /// <summary>
    /// Two still images as picture layers, no video or sound among them: they are laid over a
    /// black canvas with silence for the images' two seconds.
    /// </summary>
    [Fact(Timeout = 60000)]
    public async Task The_encoder_lays_still_images_over_black_for_their_duration()
    {
        // Each colour becomes a single-frame 160x120 PNG, then an image layer from 0 to 2 s, shown
        // at full size from the origin.
        var layers = new[] { "red", "blue" }.Select(color =>
        {
            var path = Path.Combine(_folder, color + ".png");
            using (var ffmpeg = Process.Start(new ProcessStartInfo(Tool("ffmpeg"),
                $"-y -hide_banner -loglevel error -f lavfi -i color=c={color}:s=160x120 -frames:v 1 \"{path}\"") { UseShellExecute = false })!)
                ffmpeg.WaitForExit();
            var layer = new AudiovisualLayer(path, new TimeRange(TimeSpan.Zero, TimeSpan.FromSeconds(2)), AudiovisualLayerType.Image);
            layer.States.Add(AudiovisualLayerState.ShownAt(new ExtentI(0, 0, 160, 120)));
            return layer;
        }).ToArray();
        var output = Path.Combine(_folder, "stills.mp4");
        var encoder = new FFmpegAudiovisualEncoder(_encoder, _app.Object.FileManager,
            _media.Object, new Mock<ISystemInfo> { DefaultValue = DefaultValue.Mock }.Object, new(() => _app.Object));

        await encoder.EncodeVideo(layers, output, new AudiovisualEncodingParameters { VideoEncoding = VideoCodec.H264, AudioEncoding = AudioCodec.Aac }, ExecutionStatus.None);

        // Both layers span 0 to 2 s, so the output lasts about 2 s rather than the sum of their
        // durations.
        Assert.InRange(_media.Object.AudiovisualProbe.GetMediaInfo(output).Duration.TotalSeconds, 1.9, 2.2);
    }

    [Fact]
    public async Task Joining_a_single_clip_replaces_the_output_of_an_earlier_export()
    {
        var clip = MakeClip();
        var output = Path.Combine(_folder, "export.mp4");
        // A file from an earlier export sits at the output path. Equal bytes show that joining one
        // clip replaces that file with the clip unchanged.
        File.WriteAllText(output, "earlier export");
        var encoder = new FFmpegAudiovisualEncoder(_encoder, _app.Object.FileManager,
            _media.Object, new Mock<ISystemInfo> { DefaultValue = DefaultValue.Mock }.Object, new(() => _app.Object));

        await encoder.Concatenate(new[] { clip }, output, ExecutionStatus.None);

        Assert.Equal(File.ReadAllBytes(clip), File.ReadAllBytes(output));
    }

    /// <summary>
    /// A missing path must throw FileNotFoundException, unlike the plain Exception thrown for a
    /// file that is not media.
    /// </summary>
    [Fact]
    public void FFprobe_refuses_a_missing_file()
        => Assert.Throws<FileNotFoundException>(() => _media.Object.AudiovisualProbe.GetMediaInfo(Path.Combine(_folder, "none.mp4")));
}
