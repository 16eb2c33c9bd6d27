using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace OblaRo.Transcripts.Gentle;

public sealed partial class Metasentence
{
    // Regex compiled once
    private static readonly Regex TokenRegex = GetTokenRegex();

    /// <summary>
    /// Tokens are fixed at construction. Later changes to vocab do not affect them.
    /// </summary>
    public Metasentence(string sentence, ISet<string> vocab)
    {
        RawSentence = sentence ?? throw new ArgumentNullException(nameof(sentence));
        Vocab = vocab ?? throw new ArgumentNullException(nameof(vocab));

        Tokenize();   // fills _seq
    }

    // Tokenise with TokenRegex
    // For each word, normalise it wrt the lexicon and store offsets
    private void Tokenize()
    {
        _seq.Clear();
        // Offsets are [start, end) into RawSentence, so the display sequence keeps the original
        // casing and curly apostrophes.
        foreach (Match m in TokenRegex.Matches(RawSentence))
        {
            int start = m.Index;
            int end = m.Index + m.Length;
            string token = KaldiNormalize(m.Value, Vocab);

            _seq.Add(new SeqItem { Start = start, End = end, Token = token });
        }
    }

    // Kaldi-compatible normalized words
    public IReadOnlyList<string> GetKaldiSequence()
    {
        var buffer = new List<string>();
        buffer.AddRange(_seq.Select(x => x.Token));
        return new ReadOnlyCollection<string>(buffer);
    }

    // Forced-alignment pretty transcript (words as written in the raw sentence)
    public IReadOnlyList<string> GetDisplaySequence()
    {
        var result = new List<string>(_seq.Count);
        foreach (SeqItem x in _seq)
        {
            result.Add(RawSentence.Substring(x.Start, x.End - x.Start));
        }
        return result;
    }

    public IReadOnlyList<(int Start, int End)> GetTextOffsets()
    {
        var buffer = new List<(int Start, int End)>();
        buffer.AddRange(_seq.Select(x => (x.Start, x.End)));

        return new ReadOnlyCollection<(int Start, int End)>(buffer);
    }

    public string RawSentence { get; }
    public ISet<string> Vocab { get; }

    /// <summary>
    /// Keeps the text before the first space, for example "hello 42" gives "hello". Blank lines and
    /// lines starting with a space are skipped.
    /// </summary>
    public static ILexicon LoadLexicon(TextReader wordsFile)
    {
        Lexicon lexicon = new Lexicon();

        for (string line; (line = wordsFile.ReadLine()) != null;)
        {
            if (line.Length == 0)
            {
                continue;
            }

            // words.txt format is "WORD NUMBER", we just need WORD.
            int spaceIndex = line.IndexOf(' ');
            string word = (spaceIndex >= 0) ? line[..spaceIndex] : line;

            if (word.Length > 0)
            {
                lexicon.Add(word);
            }
        }

        return lexicon;
    }

    // Mapping a single raw word to a Kaldi-safe token.
    // Replaces typographic apostrophes with ASCII, requires word be in vocab otherwise returns <unk>
    public static string KaldiNormalize(string word, ISet<string> vocab)
    {
        if (word is null)
        {
            return OovTerm;
        }

        // "Don’t" becomes "don't" before the vocabulary lookup.
        string token = word.ToLowerInvariant().Replace('’', '\'');

        // Empty token stays as-is
        if (token.Length > 0 && !vocab.Contains(token))
        {
            return OovTerm;
        }

        return token;
    }

    // Simple item for index slices [start,end).
    private sealed class SeqItem
    {
        public int Start { get; init; }
        public int End { get; init; }
        public string Token { get; init; } = ""; // normalized token
    }

    private readonly List<SeqItem> _seq = new();

    public const string OovTerm = "<unk>";

    /// <summary>
    /// Apostrophes count only when followed by a word character. "rock'n'roll" is one token,
    /// "dogs'" yields "dogs", and "well-known" yields two tokens.
    /// </summary>
    private static Regex GetTokenRegex() => new("(\\w|’\\w|'\\w)+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
