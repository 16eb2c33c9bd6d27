/*
 * Turns a Word document into transcript lines using one of two parsers. LoadLines holds a
 * reference on the document while it works and first checks the opening paragraphs for indicator
 * phrases. If that check passes, it walks timestamped blocks of paragraphs. Otherwise it parses
 * each paragraph as a plain transcript line after normalising whitespace. The timestamped path
 * gives every line page 1 and a running line number, then strips speaker captions repeated on
 * consecutive lines, and it records its parse errors on the status instead of throwing them.
 */
using OblaRo.Collections;
using OblaRo.IO.Import;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Transcripts;
using System;
using System.Collections.Generic;
using System.Linq;
namespace OblaRo.IO.Import
{
    /// <summary>
    /// Imports a word file where it may have some additional formatting or deviations from the
    /// regular transcript formatting.
    /// </summary>
    public class TranscriptsWordImport : TranscriptsTextImport
    {
        public TranscriptsWordImport(string path, IImportContext importContext)
            : base(path, importContext) { }
        public TranscriptsWordImport(string path, Notebook addToNotebook, IImportContext importContext)
            : base(path, addToNotebook, importContext) { }

        public override IReadOnlyArray<TranscriptTextLine> LoadLines(IExecutionStatus status)
        {
            var doc = ImportContext.MediaProvider.GetWordDocument(Path);
            // The reference is held for the whole parse and released when the using block ends, so
            // both branches read their paragraphs inside it.
            using (doc.HoldReference(status.CancellationToken))
            {
                if (IsJusticePremierTranscript(doc, status)) {
                    return LoadLines_JusticePremier(doc, status);
                }

                return LoadLinesFromParagraphs(doc, status);
            }
        }

        /// <summary>
        /// Word whitespace is flattened before the base parser sees it: tabs, CR and LF become
        /// spaces, then double spaces are replaced until none remain, so "A\t\tB" becomes "A  B"
        /// and then "A B".
        /// </summary>
        protected override bool TryParse(string line, out TranscriptTextLine parsed)
        {
            foreach (var character in new[] { '\t', '\r', '\n' })
            {
                line = line.Replace(character, ' ');
            }

            while (line.Contains("  ", StringComparison.CurrentCulture))
            {
                line = line.Replace("  ", " ");
            }

            return base.TryParse(line, out parsed);
        }

        private IReadOnlyArray<TranscriptTextLine> LoadLinesFromParagraphs(IWordDocument doc, IExecutionStatus status)
        {
            var lines = new List<TranscriptTextLine>();
            var paragraphs = doc.GetParagraphs(status);
            // Index counts only paragraphs that parse, so skipped paragraphs leave no gaps: if
            // paragraphs 0 and 2 parse, they get indexes 0 and 1.
            int lineNumber = 0;
            foreach (var paragraph in paragraphs)
            {
                if (TryParse(paragraph.Text, out var line))
                {
                    line.Index = lineNumber;
                    lines.Add(line);
                    lineNumber++;
                }
            }

            return lines.AsReadOnlyArray();
        }

        private IReadOnlyArray<TranscriptTextLine> LoadLines_JusticePremier(IWordDocument doc, IExecutionStatus status)
        {
            var lines = new List<TranscriptTextLine>();
            var paragraphs = doc.GetParagraphs(status);
            int searchIndex = 0;
            // The loop ends on the first false from the reader, which happens at the end of the
            // paragraphs, when no further time marker exists, or after a parse error.
            while (TryGetNextLine_JusticePremier(paragraphs, ref searchIndex, out var line, status))
            {
                status.ThrowIfCancellationRequested();
                lines.Add(line);

                // Just set a default page/line, because it's needed for internal
                // processing such as digested transcripts.
                line.TranscriptPageNumber = 1;
                // The line is added before it is numbered, so Count makes line numbers start at 1.
                line.TranscriptLineNumber = lines.Count;

                status.SetPercentComplete(searchIndex, paragraphs.Count);
            }

            CleanSpeakerCaptions_JusticePremier(lines);

            return lines.AsReadOnlyArray();
        }

        private void CleanSpeakerCaptions_JusticePremier(IReadOnlyList<TranscriptTextLine> lines)
        {
            for (int i = lines.Count - 1; i > 0; i--)
            {
                var prev = lines[i - 1];
                var current = lines[i];
                if (TranscriptToolkit.TryGetSpeakerCaption(prev.Text, out var prevCaption) &&
                    TranscriptToolkit.TryGetSpeakerCaption(current.Text, out var currCaption) &&
                    prevCaption.Equals(currCaption, StringComparison.OrdinalIgnoreCase))
                {
                    current.Text = current.Text.Substring(currCaption.Length).Trim();
                }
            }
        }

        private bool TryGetNextLine_JusticePremier(IReadOnlyList<IWordDocumentParagraph> paragraphs, ref int searchIndex, out TranscriptTextLine line, IExecutionStatus status)
        {
            // The last paragraph can never start a block, so a search index at Count - 1 or beyond
            // ends the sequence.
            if (searchIndex >= paragraphs.Count - 1)
            {
                line = null;
                return false;
            }

            try
            {
                string text = paragraphs[searchIndex].Text;
                TimeSpan? time = null;
                string nextLine = string.Empty;
                bool hasTime = false;
                // searchIndex advances once per paragraph visited, including the marker itself, so
                // the next call resumes after everything consumed here.
                foreach (var p in paragraphs.Skip(searchIndex))
                {
                    searchIndex++;
                    text = p.Text;
                    // A paragraph containing ':', '[' and '/' is taken as a time marker, and the
                    // time is read from the text after the first '/', split on ':'. For "[X /
                    // 01:02:03]" this gives 1 h 2 min 3 s, and for "[X / 04:05]" it gives 4 min 5
                    // s, with the closing bracket trimmed from the last part.
                    if (text.Contains(':') && text.Contains('[') && text.Contains('/'))
                    {
                        hasTime = true;

                        int hour = 0;
                        int min = 0;
                        int sec = 0;

                        var timeParts = text.Split('/')[1].Trim().Split(':');

                        if (timeParts.Length == 3)
                        {
                            hour = int.Parse(timeParts[0]);
                            min = int.Parse(timeParts[1]);
                            sec = int.Parse(timeParts[2].Trim(']'));
                        }
                        else
                        {
                            min = int.Parse(timeParts[0]);
                            sec = int.Parse(timeParts[1].Trim(']'));
                        }


                        time = new TimeSpan(hour, min, sec);
                        break;
                    }
                }

                if (!hasTime)
                {
                    line = null;
                    return false;
                }


                // Collects the paragraphs after the marker up to the next blank one, each followed
                // by a space. The blank paragraph is consumed too, and a block running to the end
                // of the document simply ends there.
                foreach (var p in paragraphs.Skip(searchIndex))
                {
                    searchIndex++;
                    text = p.Text;
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        break;
                    }

                    nextLine += text + " ";
                }


                line = new TranscriptTextLine
                {
                    Text = nextLine,
                    TranscriptVideoTime = time
                };
                return true;

            }
            catch (Exception ex)
            {
                // A malformed marker, such as a non-numeric time part, lands here. The error is
                // recorded and false is returned, which ends the caller's loop, so no later lines
                // are loaded.
                status.Exceptions.AddImportExceptions(ex, this);
                searchIndex++;
                line = null;
                return false;
            }
        }

        private bool IsJusticePremierTranscript(IWordDocument doc, IExecutionStatus status)
        {
            var paragraphs = doc.GetParagraphs(status);
            var indicatorPhrases = new[]
                {
                    "Evidence Title:",
                    "Last edited by",
                    "This transcript starts at"
                };

            // Every phrase is checked against each of the first twelve paragraphs and every match
            // counts, so the document is treated as timestamped only when the total equals the
            // number of phrases.
            int found = 0;
            foreach (var phrase in indicatorPhrases)
            {
                foreach (var paragraph in paragraphs.Take(12))
                {
                    if (paragraph.Text.StartsWith(phrase))
                    {
                        found++;
                    }
                }
            }

            return found == indicatorPhrases.Length;
        }
    }
}
