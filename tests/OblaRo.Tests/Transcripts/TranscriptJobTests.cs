/*
 * Checks transcript rules that need no case: a line's prefix, a deponent's name from a title, and
 * a synced line's place in time. It also checks the transcript editor's view model on lines held
 * only in memory. Each editor test makes its own host with await using, so its container goes when
 * the test ends. Editor resolves the editor from that container and fills it with five-line pages.
 * The class shares the MvxContainer collection, so its tests do not run alongside the other
 * classes in it.
 */
using Autofac;
using Moq;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Tests.Jobs;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using Xunit;

namespace OblaRo.Tests.Transcripts;

/// <summary>
/// Transcript jobs through the toolkit's own code: a transcript line's prefix read, a synced line
/// placed in its segment's video by the segment's offset; the transcript editor's view model,
/// made by the container as the program makes it, shifting pages and finding and replacing text.
/// </summary>
[Collection(nameof(MvxContainer))]
public class TranscriptJobTests
{
    /// <summary>
    /// In these cases a prefix is Q or A with "." or ":" and whitespace after it, and leading
    /// spaces are dropped; "Q.Home" has no space, so it stays whole, and a speaker name such as THE
    /// WITNESS is not a prefix.
    /// </summary>
    [Theory]
    [InlineData("Q. Where were you?", "Q", "Where were you?")]
    [InlineData("  A:  Home.", "A", "Home.")]
    [InlineData("Q.Home", "", "Q.Home")]
    [InlineData("THE WITNESS: Yes.", "", "THE WITNESS: Yes.")]
    public void A_transcript_line_splits_into_prefix_and_text(string raw, string prefix, string text)
    {
        // Parsing succeeds for all four; only the split differs.
        Assert.True(TranscriptHelper.TryParsePrefixAndText(raw, out var p, out var t));
        Assert.Equal(prefix, p);
        Assert.Equal(text, t);
    }

    [Theory]
    [InlineData("Smith, Johnathan 05-01-2020", "Johnathan", "Smith")]
    [InlineData("Johnathan Smith 05-01-2020", "Johnathan", "Smith")]
    public void A_transcript_title_gives_the_deponents_first_and_last_name(string title, string first, string last)
    {
        // Both "Last, First" and "First Last" titles, each followed by a date, give the same
        // names; the date outputs are discarded.
        OblaRo.Transcripts.TranscriptToolkit.GetDeponentNameAndDate(title, null, out var f, out var l, out _, out _);
        Assert.Equal((first, last), (f, l));
    }

    /// <summary>
    /// The line's 2 s to 5 s plus the segment's 60 s start gives 62 s to 65 s, with both ends
    /// inside; 61.9 s and 65.1 s fall just outside.
    /// </summary>
    [Theory]
    [InlineData(61.9, false)]
    [InlineData(62, true)]
    [InlineData(65, true)]
    [InlineData(65.1, false)]
    public void A_synced_line_is_found_at_its_segment_offset(double seconds, bool inRange)
    {
        // The segment starts 60 s into the deposition; the line runs 2 s to 5 s of its video.
        var segment = new DepositionSegment(null!);
        segment.Limit = segment.CreateLimit();
        segment.Limit.StartTime = TimeSpan.FromSeconds(60);
        segment.Limit.StopTime = TimeSpan.FromSeconds(120);
        var line = new TranscriptLine { IsSynced = true, VideoStart = 2, VideoStop = 5 };

        Assert.Equal(inRange, line.IsInRange(TimeSpan.FromSeconds(seconds), segment));
    }

    /// <summary>
    /// The transcript editor's view model from the host's container, holding the given texts as
    /// lines of five-line pages from page 1 line 1; the shift prompt answers Yes to a shift of one.
    /// </summary>
    private static TranscriptViewModel Editor(CaseJobHost host, params string[] texts)
    {
        // Answer gives the prompt mock to the host; SetupAllProperties keeps whatever the editor
        // sets on it.
        var prompt = host.Answer(new Mock<INumericPromptDialogViewModel>().SetupAllProperties().Object);
        // Mock.Get reaches the same mock, so its ShowDialog answers Yes.
        Mock.Get(prompt).Setup(p => p.ShowDialog()).ReturnsAsync(DialogResult.Yes);
        var editor = (TranscriptViewModel)host.Container.Resolve<ITranscriptViewModel>();
        var context = host.Container.Resolve<IViewModelContext>();
        var deposition = new Deposition(null!);
        // Every line model shares one deposition and the container's view-model context.
        editor.SetLines(texts.Select((text, i) => (ITranscriptLineViewModel)new TranscriptLineViewModel(deposition, context)
        {
            // i / 5 + 1 and i % 5 + 1 put text i on five-line pages, so i = 7 is 2:03.
            Item = new TranscriptLine { Page = i / 5 + 1, Line = i % 5 + 1, Index = i, Text = text },
            LineIndex = i,
        }).ToReadOnly());
        return editor;
    }

    [Fact]
    public async Task Shifting_the_page_numbers_of_a_one_page_transcript_forward_moves_it_to_page_two()
    {
        await using var host = new CaseJobHost(typeof(INumericPromptDialogViewModel));
        var editor = Editor(host, "One.", "Two.", "Three.", "Four.", "Five.");

        // Five lines make one page, 1:01 to 1:05.
        await editor.ShiftPageNumbersForward();

        // Every line moves to page 2 and keeps its line number.
        Assert.Equal(["2:01 One.", "2:02 Two.", "2:03 Three.", "2:04 Four.", "2:05 Five."],
            editor.Lines.Select(l => $"{l.PageLine} {l.Item.Text}"));
    }

    [Fact]
    public async Task Shifting_the_page_numbers_forward_by_one_moves_the_first_pages_last_lines_to_one_new_page_from_line_one()
    {
        await using var host = new CaseJobHost(typeof(INumericPromptDialogViewModel));
        // The loop below relabels the 30 lines: i < 15 gives 1:01 to 1:15, after which (i - 15) /
        // 5 + 2 and (i - 15) % 5 + 1 give pages 2 to 4, so i = 22 is 3:03.
        var editor = Editor(host, Enumerable.Range(1, 30).Select(i => $"Line {i}.").ToArray());
        // A first page of 15 lines, three pages' worth, then three pages of five.
        foreach (var (line, i) in editor.Lines.Select((l, i) => (l, i)))
            line.SetPageLine(i < 15 ? new PageLine(1, i + 1) : new PageLine((i - 15) / 5 + 2, (i - 15) % 5 + 1));
        // The question about new pages is answered Yes.
        var newPages = new Mock<IMessageBoxViewModel>();
        newPages.Setup(m => m.ShowDialog()).ReturnsAsync(DialogResult.Yes);
        // Set up for a message dialog asked for with a null config.
        host.Navigation.Setup(n => n.CreateMessageDialog(null)).Returns(newPages.Object);

        await editor.ShiftPageNumbersForward();

        Assert.Equal(["1:01", "1:02", "1:03", "1:04", "1:05", "1:06", "1:07", "1:08", "1:09", "1:10",
            "2:01", "2:02", "2:03", "2:04", "2:05", "3:01"], editor.Lines.Take(16).Select(l => l.PageLine.ToString()));
    }

    [Fact]
    public async Task Find_previous_selects_the_match_before_the_active_one_on_its_line()
    {
        await using var host = new CaseJobHost(typeof(INumericPromptDialogViewModel));
        // The first line holds "the" more than once and the second line holds it once.
        var editor = Editor(host, "The car, the truck and the bus.", "And the train.");
        editor.SearchText = "the";
        editor.FindAll();
        var matches = editor.Lines[0].MatchInfo.Matches;
        // Starts from the first line's second match.
        editor.ActiveMatch = matches[1];

        editor.FindPrevious();

        Assert.Same(matches[0], editor.ActiveMatch);
    }

    [Fact]
    public async Task Find_previous_onto_an_earlier_line_selects_its_last_match()
    {
        await using var host = new CaseJobHost(typeof(INumericPromptDialogViewModel));
        var editor = Editor(host, "The car and the truck.", "And the bus.");
        editor.SearchText = "the";
        editor.FindAll();
        editor.FindNext();

        // The expected match is the first line's second and last match, index 1, not its first.
        editor.FindPrevious();

        Assert.Same(editor.Lines[0].MatchInfo.Matches[1], editor.ActiveMatch);
    }

    [Fact]
    public async Task Find_previous_from_the_first_line_wraps_to_the_match_on_the_last_line()
    {
        await using var host = new CaseJobHost(typeof(INumericPromptDialogViewModel));
        // Only the first and third lines hold "the".
        var editor = Editor(host, "The car.", "A bus.", "The truck.");
        editor.SearchText = "the";
        editor.FindAll();

        // Going back from the start wraps past the second line, which has no match, to the third
        // line's match.
        editor.FindPrevious();

        Assert.Same(editor.Lines[2].MatchInfo.Matches[0], editor.ActiveMatch);
    }

    [Fact]
    public async Task Replacing_a_match_over_two_lines_with_one_word_keeps_the_word_on_the_first_line()
    {
        await using var host = new CaseJobHost(typeof(INumericPromptDialogViewModel));
        // "the store" runs from the end of the first line onto the start of the second.
        var editor = Editor(host, "Then I went to the", "store today.");
        editor.SearchText = "the store";
        editor.ReplaceText = "shop";
        editor.FindAll();

        editor.Replace();

        // The replacement goes where the match began, and the second line keeps only what followed
        // "store", without the space.
        Assert.Equal(["Then I went to shop", "today."], editor.Lines.Select(l => l.Item.Text));
    }

    [Fact]
    public async Task Replace_all_replaces_each_match_once_on_lines_holding_several()
    {
        await using var host = new CaseJobHost(typeof(INumericPromptDialogViewModel));
        // "and the" appears three times, once across the break, with "and" ending the first line
        // and "the" starting the second.
        var editor = Editor(host, "The car and the truck and", "the bus and the train.");
        editor.SearchText = "and the";
        editor.ReplaceText = "or a";

        // ReplaceAll needs no FindAll before it.
        editor.ReplaceAll();

        // Each of the three is replaced once, and the one across the break leaves "or" on the
        // first line and "a" on the second.
        Assert.Equal(["The car or a truck or", "a bus or a train."], editor.Lines.Select(l => l.Item.Text));
    }

    [Fact]
    public async Task Replacing_the_matches_of_a_line_one_after_another_replaces_each_in_its_place()
    {
        await using var host = new CaseJobHost(typeof(INumericPromptDialogViewModel));
        // The first line holds "cat" twice.
        var editor = Editor(host, "The cat saw a cat.", "It ran.");
        editor.SearchText = "cat";
        editor.ReplaceText = "tiger";
        editor.FindAll();

        // "tiger" is two characters longer than "cat", so the first replace moves the second match
        // two places on; the expected text shows it is still replaced where it stands.
        editor.ReplaceAndFindNext();
        editor.ReplaceAndFindNext();

        Assert.Equal(["The tiger saw a tiger.", "It ran."], editor.Lines.Select(l => l.Item.Text));
    }
}
