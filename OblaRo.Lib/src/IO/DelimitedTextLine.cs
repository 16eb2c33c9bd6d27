using OblaRo.Collections;
using System;

namespace OblaRo.IO
{
    /// <summary>
    /// Represents a parsed line in a delimited Plain Text File that supports reading. 
    /// </summary>
    public class DelimitedTextLine : TextLine
    {
        /// <inheritdoc />
        public override bool Parse(string line, TextFile file)
        {
            try
            {
                var parsed = base.Parse(line, file);
                if (!parsed)
                {
                    return false;
                }

                // A line can only be tokenized when it belongs to a DelimitedTextFile, since the
                // delimiter and strip settings live there.
                if (file is not DelimitedTextFile delimitedFile)
                {
                    return false;
                }

                var strip = delimitedFile.StripEmptyFields ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None;
                var delimiter = delimitedFile.Delimiter.ToArray();
                // Trimming leaves delimiter characters in place, so empty fields at either end
                // of a line are kept.
                line = TrimExceptDelimiters(line, string.Concat(delimiter));
                // Every double quote is removed before splitting, so a delimiter inside quotes
                // still splits the field.
                line = line.Replace("\"", "");

                Tokens = line.Split(delimiter, strip).AsReadOnlyArray();

                // Split always yields at least one token unless empty entries are removed. So this
                // is false only when stripping leaves nothing.
                return Tokens?.Count > 0;
            }
            catch
            {
                // Any parsing failure reports the line as unparsed instead of throwing.
                return false;
            }
        }

        private static string TrimExceptDelimiters(string value, string delimiters)
        {
            var start = 0;
            var end = value.Length;
            while (start < end && char.IsWhiteSpace(value[start]) && delimiters.IndexOf(value[start]) < 0)
            {
                start++;
            }
            while (end > start && char.IsWhiteSpace(value[end - 1]) && delimiters.IndexOf(value[end - 1]) < 0)
            {
                end--;
            }
            return value.Substring(start, end - start);
        }

        /// <inheritdoc />
        public override void Clear()
        {
            base.Clear();
            Tokens = ReadOnlyArray<string>.Empty;
        }

        /// <inheritdoc />
        public override bool IsEmpty
        {
            // A lone whitespace-only token counts as empty, which is what Split produces for a
            // blank line.
            get => Tokens.Count == 0 || Tokens.Count == 1 && string.IsNullOrWhiteSpace(Tokens[0]);
        }

        /// <summary>
        /// Gets the token at the specified index in the line value.
        /// </summary>
        public string this[int i]
        {
            get => Tokens[i];
        }

        /// <summary>
        /// Gets the collection of tokens in this line.
        /// </summary>
        public IReadOnlyArray<string> Tokens { get; private set; } = ReadOnlyArray<string>.Empty;
    }
}
