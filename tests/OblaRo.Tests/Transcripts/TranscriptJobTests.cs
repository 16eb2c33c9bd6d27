using OblaRo.Models;
using OblaRo.Services;
using Xunit;

namespace OblaRo.Tests.Transcripts;

/// <summary>
/// Transcript jobs through the toolkit's own code: a transcript line's prefix read, a synced line
/// placed in its segment's video by the segment's offset.
/// </summary>
public class TranscriptJobTests
{
    [Theory]
    [InlineData("Q. Where were you?", "Q", "Where were you?")]
    [InlineData("  A:  Home.", "A", "Home.")]
    [InlineData("Q.Home", "", "Q.Home")]
    [InlineData("THE WITNESS: Yes.", "", "THE WITNESS: Yes.")]
    public void A_transcript_line_splits_into_prefix_and_text(string raw, string prefix, string text)
    {
        Assert.True(TranscriptHelper.TryParsePrefixAndText(raw, out var p, out var t));
        Assert.Equal(prefix, p);
        Assert.Equal(text, t);
    }

    [Theory]
    [InlineData("Smith, Johnathan 05-01-2020", "Johnathan", "Smith")]
    [InlineData("Johnathan Smith 05-01-2020", "Johnathan", "Smith")]
    public void A_transcript_title_gives_the_deponents_first_and_last_name(string title, string first, string last)
    {
        OblaRo.Transcripts.TranscriptToolkit.GetDeponentNameAndDate(title, null, out var f, out var l, out _, out _);
        Assert.Equal((first, last), (f, l));
    }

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
}
