/*
 * Checks the pieces automatic sync is built from, without a case or container: the line regexes,
 * the recognizer words made from text, the word grammar, the worker process, the windowed
 * transcriber and the end of an auto-sync transcription. Where a recognizer process is needed,
 * /bin/cat or a shell script run by /bin/sh takes its place, so those tests need a Unix shell.
 */
using System.Text;
using System.Text.RegularExpressions;
using Moq;
using OblaRo.Models;
using OblaRo.Transcripts;
using OblaRo.Transcripts.Gentle;
using OblaRo.ViewModels.Designations;
using Xunit;

namespace OblaRo.Tests.Transcripts;

/// <summary>
/// The rules automatic sync rests on: which transcript lines are spoken, where a recording's
/// segments begin and end, how transcript text becomes recognizer words and the word grammar.
/// </summary>
public class TranscriptRulesTests
{
    [Theory]
    [InlineData(nameof(TranscriptRegex.BeginsWithQaPrefix), "Q. Did you see it?", true)]
    [InlineData(nameof(TranscriptRegex.BeginsWithQaPrefix), "Queen Street", false)]
    [InlineData(nameof(TranscriptRegex.BeginsWithSpeakerIdentifier), "MR. SMITH: Objection.", true)]
    [InlineData(nameof(TranscriptRegex.BeginsWithSpeakerIdentifier), "At 10:30 we left.", false)]
    [InlineData(nameof(TranscriptRegex.IsSpeakerIdentifierOnly), "THE WITNESS:", true)]
    [InlineData(nameof(TranscriptRegex.BeginsWithInaudibleAppearances), "A P P E A R A N C E S", true)]
    [InlineData(nameof(TranscriptRegex.BeginsWithInaudibleAppearances), "Appearances of counsel were noted.", false)]
    [InlineData(nameof(TranscriptRegex.BeginsWithInaudibleRecessTaken), "(Whereupon, a recess was taken.)", true)]
    [InlineData(nameof(TranscriptRegex.BeginsWithInaudibleRecessTaken), "Q. Did you take a break?", false)]
    [InlineData(nameof(TranscriptRegex.BeginsWithInaudibleWitnessExcused), "(The witness was excused.)", true)]
    [InlineData(nameof(TranscriptRegex.IsInaudibleFurtherDeponentSaithNot), "  FURTHER DEPONENT SAITH NOT.  ", true)]
    [InlineData(nameof(TranscriptRegex.IsPunctuationOnly), "-- * --", true)]
    [InlineData(nameof(TranscriptRegex.IsPunctuationOnly), "Yes --", false)]
    [InlineData(nameof(TranscriptRegex.IsSwearingIn), "JOHN SMITH, having been first duly sworn, testified as follows:", true)]
    [InlineData(nameof(TranscriptRegex.BeginsWithSegmentOnRecord), "THE VIDEOGRAPHER: We are back on the record.", true)]
    [InlineData(nameof(TranscriptRegex.BeginsWithSegmentOnRecord), "THE VIDEOGRAPHER: We are off the record.", false)]
    [InlineData(nameof(TranscriptRegex.BeginsWithSegmentOffRecord), "THE VIDEOGRAPHER: We are off the record.", true)]
    [InlineData(nameof(TranscriptRegex.BeginsWithDepoConcluded), "THE VIDEOGRAPHER: This concludes the deposition.", true)]
    [InlineData(nameof(TranscriptRegex.BeginsWithDepoTakenInTheMatter), "THE VIDEOGRAPHER: Today is May 1, 2020. This is the deposition of John Smith in the matter of Smith v. Jones.", true)]
    public void Transcript_lines_are_told_apart(string rule, string line, bool matches)
    {
        // Each rule is a public static parameterless method returning a Regex, looked up by name;
        // nameof in the data ties the names to the methods, and a name GetMethod does not find
        // throws at the null-forgiving call.
        var regex = (Regex)typeof(TranscriptRegex).GetMethod(rule)!.Invoke(null, null)!;
        Assert.Equal(matches, regex.IsMatch(line));
    }

    [Fact]
    public void Transcript_text_becomes_lexicon_words_with_their_places()
    {
        // Any word outside these three is out of vocabulary.
        var lexicon = new Lexicon { "don't", "go", "<unk>" };
        // The text holds a typographic apostrophe, a comma, an unknown word and a hyphenated word.
        var sentence = new Metasentence("Don’t go, Xyzzy well-known", lexicon);

        // "Don’t" matches the lexicon's "don't", the comma is dropped, and the hyphen splits
        // "well-known", so Xyzzy, well and known are each out of vocabulary.
        Assert.Equal(["don't", "go", Metasentence.OovTerm, Metasentence.OovTerm, Metasentence.OovTerm], sentence.GetKaldiSequence());
        // The display words keep the text's own spelling and apostrophe.
        Assert.Equal(["Don’t", "go", "Xyzzy", "well", "known"], sentence.GetDisplaySequence());
        // Word 2, Xyzzy, starts at character 10 of the text and ends before 15, five characters
        // on.
        Assert.Equal((10, 15), sentence.GetTextOffsets()[2]);
    }

    [Fact]
    public void Word_grammar_lets_each_word_follow_the_words_after_it_with_equal_weight()
    {
        // The grammar comes back as UTF-8 text; "a" appears twice, followed once by "b" and once
        // by "c".
        var grammar = Encoding.UTF8.GetString(LanguageModel.MakeBigramLmFst(["a", "b", "a", "c"]));
        // Only five-field lines are kept as arcs, whose fields 0, 2 and 4 the asserts read as
        // source state, word and weight.
        var arcs = grammar.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                          .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                          .Where(p => p.Length == 5)
                          .ToList();

        // "a" is followed by "b" and "c", each at -ln(1/2); the last word leads back to <unk>.
        Assert.Equal(["b", "c"], arcs.Where(p => p[0] == "2").Select(p => p[2]));
        // Two followers at equal weight: -ln(1/2) = ln 2 ≈ 0.69314718 each.
        Assert.All(arcs.Where(p => p[0] == "2"), p => Assert.Equal("0.69314718", p[4]));
        Assert.Contains(arcs, p => p[0] == "4" && p[2] == Metasentence.OovTerm);
    }

    [Fact]
    public void A_stopped_worker_is_not_running()
    {
        // A plain process stands in for the recognizer; it ends when its input closes.
        var worker = new KaldiWorker("", "", "/bin/cat", null!);
        worker.Stop();

        // IsRunning reads false as soon as Stop returns, with no wait in between.
        Assert.False(worker.IsRunning);
    }

    [Fact]
    public void A_later_window_keeps_its_first_word_when_it_ends_past_the_overlap_margin()
    {
        // 30 s of 8 kHz audio gives a 20 s window at 0 s and a 12 s one at 18 s. A script stands in
        // for the recognizer and tells the windows apart by their sample counts.
        var dir = Directory.CreateTempSubdirectory("transcriber").FullName;
        var wavPath = Path.Combine(dir, "audio.wav");
        using (var writer = new BinaryWriter(File.Create(wavPath)))
        {
            // A RIFF/WAVE header: the RIFF size is the 36 header bytes that follow it plus the
            // 480000 data bytes, then a 16-byte fmt chunk.
            writer.Write("RIFF"u8); writer.Write(36 + 480000); writer.Write("WAVEfmt "u8);
            // Format 1 (PCM), one channel, 8000 samples a second, 8000 × 2 = 16000 bytes a second.
            writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(8000); writer.Write(16000);
            // Two bytes a sample at 16 bits; 480000 data bytes = 30 s × 8000 × 2.
            writer.Write((short)2); writer.Write((short)16); writer.Write("data"u8); writer.Write(480000);
            // The script reads the samples and discards them, so silence serves.
            writer.Write(new byte[480000]);
        }
        var script = Path.Combine(dir, "worker.sh");
        // push-chunk reads a sample count and discards count × 2 bytes; get-final answers by the
        // count of the last chunk pushed, 160000 samples being the 20 s window at 8 kHz, and ends
        // with done; stop exits.
        File.WriteAllText(script, """
            while read cmd; do
              case "$cmd" in
                push-chunk) read count; head -c $((count * 2)) > /dev/null; echo ok ;;
                get-final) if [ "$count" -eq 160000 ]; then echo "word: one / start: 1.0 / dur: 0.5"
                           else echo "word: three / start: 2.5 / dur: 0.5"; echo "word: four / start: 5.0 / dur: 0.5"; fi
                           echo done ;;
                stop) exit 0 ;;
              esac
            done
            """);
        // The one worker runs the script under /bin/sh.
        using var queue = new KaldiWorkerQueue([new KaldiWorker(script, "", "/bin/sh", null!)], null!, null!);

        // The expected words follow in time: "one" at 1.0 s, then 18 + 2.5 = 20.5 s and 18 + 5.0 =
        // 23 s.
        var (words, _) = new MultithreadedTranscriber(queue).Transcribe(wavPath, Mock.Of<OblaRo.Threading.IExecutionStatus>());

        // "three" is heard at 20.5 s, past the second window's 0.5 s margin at its start.
        Assert.Equal(["one", "three", "four"], words.Select(w => w.TranscriptText));
    }

    [Fact]
    public async Task A_complete_transcript_gives_no_words_past_its_last()
    {
        // The segment runs to 2 s.
        var segment = new DepositionSegment(null!);
        segment.Limit = segment.CreateLimit();
        segment.Limit.StopTime = TimeSpan.FromSeconds(2);
        var transcription = new AutoSyncTranscription(segment);
        // The one word covers the whole segment, 0 s to 2 s.
        transcription.AddRemark(new TranscribedRemark(new OblaRo.Models.TranscribedWord("Yes", new TimeRange(TimeSpan.Zero, TimeSpan.FromSeconds(2)))));

        // Asking with 5 and 3 reaches past the transcription's only word, so nothing comes back.
        Assert.Empty(await transcription.GetWordsAsync(5, 3));
    }
}
