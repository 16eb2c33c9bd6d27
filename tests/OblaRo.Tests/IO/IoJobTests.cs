/*
 * Runs the program's file readers and writers against real files in a temporary folder that each
 * test instance creates and deletes on dispose. Imports and exports get mocked contexts whose file
 * manager passes paths through unchanged. Non-public steps, such as an export's header, line and
 * footer writers or a text import's loaded-lines callback, are reached by reflection and called in
 * order. Written SubRip captions are checked by reading them back through the SubRip import; the
 * other formats are checked by their text.
 */
using System.Reflection;
using Moq;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Settings;
using OblaRo.Threading;
using Xunit;

namespace OblaRo.Tests.IO;

/// <summary>
/// The io jobs through the program's own classes: a SubRip transcript file read for import, the
/// caption files written by the exports and read back, and the designation file of the legacy
/// designations report saved and loaded again.
/// </summary>
public class IoJobTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("io-jobs").FullName;

    /// <summary>
    /// Deletion is recursive, removing every file a test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// PreparePath returns its input unchanged, so readers and writers use the test's path exactly
    /// as given.
    /// </summary>
    private static IFileManager Files()
    {
        var files = new Mock<IFileManager>();
        files.Setup(f => f.PreparePath(It.IsAny<string>(), It.IsAny<PathPrepareFlags>())).Returns((string p, PathPrepareFlags _) => p);
        return files.Object;
    }

    /// <summary>
    /// Reads a SubRip file through the transcript import with default import settings and returns
    /// the loaded lines.
    /// </summary>
    private static IReadOnlyArray<TranscriptTextLine> ReadSubRip(string path)
    {
        var context = new Mock<IImportContext>();
        context.Setup(c => c.FileManager).Returns(Files());
        context.Setup(c => c.Settings).Returns(new ImportSettings());
        return new TranscriptsSubRipImport(path, context.Object).LoadLines(ExecutionStatus.None);
    }

    [Fact]
    public void A_SubRip_transcript_is_read_cue_by_cue_with_its_times()
    {
        var path = Path.Combine(_folder, "day1.srt");
        // The second cue's text spans two lines, which the import joins with a space.
        File.WriteAllLines(path, ["1", "00:00:02,500 --> 00:00:05,000", "Good morning.", "", "2", "00:01:00,000 --> 00:01:04,000", "Please state", "your name.", ""]);

        var lines = ReadSubRip(path);

        Assert.Equal(2, lines.Count);
        // Each cue becomes one transcript line timed at its start, 2.5 s for the first.
        Assert.Equal(TimeSpan.FromSeconds(2.5), lines[0].TranscriptVideoTime);
        Assert.Equal("Good morning.", lines[0].Text.Trim());
        Assert.Equal("Please state your name.", lines[1].Text.Trim());
        Assert.Equal(2, lines[1].TranscriptLineNumber);
    }

    [Fact]
    public void A_SubRip_transcript_whose_cue_numbers_skip_one_keeps_the_cues_after_the_gap()
    {
        var path = Path.Combine(_folder, "gap.srt");
        // Cue 2 is missing. Cue 3 must still be read as the second line, with its own start time
        // of 3 s.
        File.WriteAllLines(path, ["1", "00:00:01,000 --> 00:00:02,000", "First.", "", "3", "00:00:03,000 --> 00:00:04,000", "Third.", ""]);

        var lines = ReadSubRip(path);

        Assert.Equal(2, lines.Count);
        Assert.Equal("Third.", lines[1].Text.Trim());
        Assert.Equal(TimeSpan.FromSeconds(3), lines[1].TranscriptVideoTime);
    }

    [Fact]
    public void A_text_transcript_whose_last_page_ends_early_keeps_the_lines_per_page_of_its_full_pages()
    {
        var path = Path.Combine(_folder, "Smith John.txt");
        var text = new List<string>();
        // Builds pages of 25, 25 and 17 lines, each headed "Page N" and numbered in a two-wide
        // column. The short last page must not lower the lines per page.
        foreach (var (page, count) in new[] { (1, 25), (2, 25), (3, 17) })
        {
            text.Add("Page " + page);
            for (var line = 1; line <= count; line++)
                text.Add($"{line,2}   Q. Line {line} of page {page}.");
        }
        File.WriteAllLines(path, text);
        var context = new Mock<IImportContext>();
        context.Setup(c => c.FileManager).Returns(Files());
        context.Setup(c => c.Settings).Returns(new ImportSettings());
        var import = new TranscriptsTextImport(path, context.Object);

        var lines = import.LoadLines(ExecutionStatus.None);
        // OnLinesLoaded and LinesPerPage are not public, so reflection reaches them. The returned
        // task is waited on synchronously before LinesPerPage is read.
        var loaded = typeof(TranscriptsTextImport).GetMethod("OnLinesLoaded", BindingFlags.Instance | BindingFlags.NonPublic)!;
        ((Task)loaded.Invoke(import, [lines, ExecutionStatus.None])!).GetAwaiter().GetResult();

        Assert.Equal(25, typeof(TranscriptsTextImport).GetProperty("LinesPerPage", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(import));
    }

    [Theory]
    [InlineData("srt")]
    [InlineData("vtt")]
    [InlineData("smi")]
    public void A_caption_export_writes_each_line_at_its_time(string format)
    {
        var path = Path.Combine(_folder, "script." + format);
        var context = new Mock<IExportContext>();
        context.Setup(c => c.FileManager).Returns(Files());
        var script = new Mock<IScriptRecord>().Object;
        // The format picks the export class. The script record is a bare mock, since only the
        // writer methods are called.
        IExportToFile export = format switch
        {
            "srt" => new ScriptClosedCaptionSrtExport(script, path, context.Object),
            "vtt" => new ScriptClosedCaptionVttExport(script, path, context.Object),
            _ => new ScriptClosedCaptionSamiExport(script, path, context.Object),
        };

        // Header, one line and footer are written in that order to one writer, and the writer is
        // closed before the file is read.
        using (var writer = new StreamWriter(path))
        {
            Call(export, "WriteHeader", ReadOnlyArray<Highlighter>.Empty, writer);
            // The caption line spans 2.5 s to 5 s.
            Call(export, "WriteLine", new TranscriptLine { Text = "Good morning." }, null, 1,
                new TimeRange(TimeSpan.FromSeconds(2.5), TimeSpan.FromSeconds(5)), writer);
            Call(export, "WriteFooter", writer);
        }

        var text = File.ReadAllText(path);
        switch (format)
        {
            // SubRip output is read back through the import, so a cue the reader cannot parse
            // fails the test.
            case "srt":
                var lines = ReadSubRip(path);
                Assert.Equal(TimeSpan.FromSeconds(2.5), Assert.Single(lines).TranscriptVideoTime);
                Assert.Equal("Good morning.", lines[0].Text.Trim());
                break;
            case "vtt":
                Assert.StartsWith("WEBVTT", text);
                // WebVTT times put a dot before the milliseconds, as in 00:00:02.500.
                Assert.Contains("00:00:02.500 --> 00:00:05.000" + Environment.NewLine + "Good morning.", text);
                break;
            default:
                // SAMI gives the start in milliseconds, 2.5 s as 2500, and the footer closes the
                // SAMI element.
                Assert.Contains("<SYNC Start=2500><P Class=ENCC>Good morning.", text);
                Assert.Contains("</SAMI>", text);
                break;
        }
    }

    [Fact]
    public void A_SAMI_caption_start_is_written_as_whole_milliseconds()
    {
        var path = Path.Combine(_folder, "script.smi");
        var context = new Mock<IExportContext>();
        context.Setup(c => c.FileManager).Returns(Files());
        var export = new ScriptClosedCaptionSamiExport(new Mock<IScriptRecord>().Object, path, context.Object);

        using (var writer = new StreamWriter(path))
        {
            Call(export, "WriteLine", new TranscriptLine { Text = "Good morning." }, null, 1,
                new TimeRange(TimeSpan.FromTicks(25_005_000), TimeSpan.FromSeconds(5)), writer);
        }

        Assert.Contains("<SYNC Start=2500><P Class=ENCC>Good morning.", File.ReadAllText(path));
    }

    [Fact]
    public void A_case_activity_export_onto_an_existing_file_replaces_it()
    {
        var path = Path.Combine(_folder, "activity.csv");
        // Two exports of no activities to the same path leave only the header row, so the second
        // export replaced the file instead of appending to it.
        CaseActivityCsvExport.Export(Array.Empty<CaseActivity>(), Array.Empty<User>(), path, Files(), ExecutionStatus.None);
        CaseActivityCsvExport.Export(Array.Empty<CaseActivity>(), Array.Empty<User>(), path, Files(), ExecutionStatus.None);

        Assert.Equal(["Time,Machine,User,Activity,Details"], File.ReadAllLines(path));
    }

    [Fact]
    public void A_delimited_line_keeps_an_empty_first_field_in_its_place()
    {
        var file = new DelimitedTextFile(Path.Combine(_folder, "names.txt"), Files());

        // A line starting with the delimiter yields an empty first token before Smith, keeping the
        // later fields at their positions.
        Assert.True(TextLine.TryParse<DelimitedTextLine>("\tSmith", file, out var line));

        Assert.Equal(["", "Smith"], line.Tokens);
    }

    [Fact]
    public void A_number_is_written_to_xml_with_a_decimal_point_whatever_the_culture()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // In de-DE, 2.5 formats as 2,5, yet the serializer must still write 2.5. The culture is
        // restored in finally so later code on this thread sees the original.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            var xml = new XmlSerializer().Serialize(new DataValue(2.5));

            Assert.Equal("2.5", xml.Value);
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    private static void Call(object target, string method, params object?[] args)
    {
        // Takes the first non-public instance method with the given name, with no overload
        // matching, so the arguments must fit that method in order. An exception thrown inside
        // reaches the test wrapped by Invoke.
        var m = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).First(x => x.Name == method);
        m.Invoke(target, args);
    }

    [Fact]
    public void A_designation_of_the_designations_report_is_saved_and_read_back_with_its_lines()
    {
        var deposition = new COCXmlDeposition { ID = "SMITH", DeponentLastName = "Smith" };
        for (var line = 1; line <= 6; line++)
        {
            deposition.Transcript.Add(new COCXmlDepoLine { Page = 4, Line = line, PGLN = 400 + line, VideoID = "1", VideoStart = line, VideoStop = line + 1, Text = "line " + line, IsSynched = true });
        }

        var created = new COCXmlDesignations();
        Assert.True(deposition.CreateDesignations(created, 402, 404, 3));
        var designation = created[0];
        var path = Path.Combine(_folder, "designation.xml");
        Assert.True(designation.Save(path));

        var loaded = new COCXmlDesignation();
        Assert.True(loaded.XPLoad(path, false, true));

        Assert.Equal((402L, 404L, 3), (loaded.FirstPGLN, loaded.LastPGLN, loaded.Highlighter));
        Assert.Equal(new[] { "line 2", "line 3", "line 4" }, loaded.Transcript.Cast<COCXmlDepoLine>().Select(l => l.Text));
        // The name joins the deponent's last name with the first and last page:line.
        Assert.Equal("Smith 4:2 - 4:4", loaded.Name);
        // The three lines cover video times 2 to 5, one unit each, giving 3.
        Assert.Equal(3.0, loaded.GetDuration());
        // Every line was marked as synchronized.
        Assert.True(loaded.GetSynchronized(true));
    }
}
