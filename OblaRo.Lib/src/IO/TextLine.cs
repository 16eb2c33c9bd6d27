/*
 * Loads a text file into typed line objects. Each line is parsed by a TLine subclass through
 * TryParse, comment lines and rejected lines are dropped, and each kept line records its
 * zero-based position in the file.
 */
using OblaRo.Collections;
using OblaRo.Threading;
using OblaRo.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OblaRo.IO
{
    public class TextLine
    {
        public int Index { get; set; }

        public int LineNumber => Index + 1;

        public virtual bool IsEmpty => string.IsNullOrWhiteSpace(Text);

        public string Text { get; set; } = string.Empty;

        public override string ToString()
        {
            return "{" + Text + "}";
        }

        public virtual bool Parse(string line, TextFile file)
        {
            Text = line;
            // Only null or empty text is rejected; whitespace-only text parses but reports
            // IsEmpty.
            return !string.IsNullOrEmpty(line);
        }

        public virtual void Clear()
        {
            Text = string.Empty;
        }

        public static IReadOnlyArray<TLine> LoadLines<TLine>(TextFile file, IExecutionStatus status) where TLine : TextLine, new()
        {
            var encoding = TextEncodingHelper.DetectTextFileEncoding(file.Path) ?? Globals.DefaultEncoding;
            var text = File.ReadAllLines(file.Path, encoding);

            // When either marker sequence appears in any line, the file is reread as UTF-8 and the
            // first read is discarded.
            if (text.Any(l => l.Contains("â€") || l.Contains("Â§")))
            {
                text = File.ReadAllLines(file.Path, System.Text.Encoding.UTF8);
            }

            var items = new List<TLine>(text.Length);
            var lineIndex = 0;

            foreach (var line in text)
            {
                if (TryParse<TLine>(line, file, out var item))
                {
                    item.Index = lineIndex;
                    items.Add(item);
                }

                ++lineIndex;
            }

            return items.AsReadOnlyArray();
        }

        public static bool TryParse<TLine>(string line, TextFile file, out TLine parsed)

            where TLine : TextLine, new()
        {
            if (file.CommentPrefix != null && line.StartsWith(file.CommentPrefix, StringComparison.OrdinalIgnoreCase))
            {
                parsed = default;
                return false;
            }

            parsed = new TLine();
            return parsed.Parse(line, file);
        }
    }
}
