/*
 * Tests the rules behind file import and export. It checks which dropped files a transcript import
 * collects from a folder tree and how dialog filters render and choose a default extension. It
 * also covers the extension each caption format and report type maps to and which characters are
 * replaced in output file names. The transcript test builds its files in a fresh temp folder and
 * removes it afterwards.
 */
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Media;
using Xunit;

namespace OblaRo.Tests.IO;

/// <summary>
/// Rules the imports and exports rest on: which dropped files a transcript import takes, the
/// filters of the file dialogs, the caption file extensions and the names given to output files.
/// </summary>
public class IoRulesTests
{
    [Fact]
    public void A_transcript_import_takes_the_xml_mdb_and_cms_files_of_dropped_folders()
    {
        // A fresh temp folder per run keeps the files found independent of other runs; the finally
        // block deletes it even when an assertion fails.
        var root = Directory.CreateTempSubdirectory("io-rules").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "day 2"));
            // The upper-case b.MDB and the files inside the day 2 subfolder show that extensions
            // match regardless of case and that subfolders are searched; the txt and docx files
            // must be skipped.
            foreach (var name in new[] { "a.xml", "notes.txt", "day 2/b.MDB", "day 2/c.cms", "day 2/d.docx" })
            {
                File.WriteAllText(Path.Combine(root, name), "");
            }

            // Names are sorted so the assertion does not depend on the order the file system
            // enumerates them.
            var found = PathHelper.FindTranscriptImportSources(ReadOnlyArray.AsReadOnlyArrayOf(root))
                .Select(Path.GetFileName).OrderBy(n => n).ToArray();

            Assert.Equal(new[] { "a.xml", "b.MDB", "c.cms" }, found);
            // A folder holding matching files counts as a valid source, while a lone txt file does
            // not.
            Assert.True(PathHelper.HasValidTranscriptImportSource(root));
            Assert.False(PathHelper.HasValidTranscriptImportSource(Path.Combine(root, "notes.txt")));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void A_dialog_filter_list_joins_its_entries_and_takes_its_default_extension_only_when_asked()
    {
        // The parameterless filter renders as All files *.*. Extensions given with or without a
        // leading dot both render as *.ext.
        var filters = new FileFilterList { new FileFilter("Text files", "txt", ".csv"), new FileFilter() };

        Assert.Equal("Text files (*.txt;*.csv)|*.txt;*.csv|All files (*.*)|*.*", filters.ToString());
        // No default extension exists until one is assigned.
        Assert.False(filters.HasDefaultExtension);

        // Assigning null is expected to fall back to the first filter's first extension, .txt, and
        // the list then reports having a default.
        filters.DefaultExtension = null;
        Assert.Equal(".txt", filters.DefaultExtension);
        Assert.True(filters.HasDefaultExtension);
    }

    [Theory]
    [InlineData(ClosedCaptionFormat.SRT, ".srt")]
    [InlineData(ClosedCaptionFormat.SAMI, ".smi")]
    [InlineData(ClosedCaptionFormat.WebVTT, ".vtt")]
    public void Each_caption_format_writes_files_of_its_own_extension(ClosedCaptionFormat format, string extension)
    {
        Assert.Equal(extension, format.GetExtension());
        // A value outside the enum has no extension and throws rather than returning a fallback.
        Assert.Throws<ArgumentOutOfRangeException>(() => ((ClosedCaptionFormat)99).GetExtension());
    }

    [Fact]
    public void A_report_file_type_gives_its_own_extension()
    {
        Assert.Equal(".pdf", FileType.Pdf.ToFileExtension());
    }

    [Theory]
    [InlineData(" Smith v. Jones: day 1? ", "Smith v. Jones_ day 1_")]
    [InlineData("A/B\\C|D", "A_B_C_D")]
    public void Output_file_names_lose_the_characters_no_file_name_may_hold(string name, string expected)
    {
        // Surrounding spaces are trimmed, colons, question marks, slashes, backslashes and pipes
        // become underscores, and the period in v. is kept.
        Assert.Equal(expected, name.SanitizeFilename());
    }
}
