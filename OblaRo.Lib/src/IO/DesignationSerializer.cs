using OblaRo.Collections;
using OblaRo.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.IO
{
    /// <summary>
    /// Defines options used with the <see cref = "DesignationSerializer" />.
    /// </summary>
    public class DesignationSerializerOptions
    {
        /// <summary>
        /// Gets the default instance using default delimiters.
        /// </summary>
        public static DesignationSerializerOptions Default => new();

        /// <summary>
        /// Gets a format optimized for human readability using custom delimiters.
        /// </summary>
        public static DesignationSerializerOptions Friendly => new()
        {
            // Uses S:L as page:line delimiter, helping to improve 
            // verification of _manually_ edited Designation EDLs.
            PageLineSeparator = ":",

            // Replaces the default ' ' character with a human-readable "to"
            PageLineRangeSeparator = " to ",
        };

        /// <summary>
        /// Gets/sets the page line separator string.
        /// </summary>
        public string PageLineSeparator { get; set; } = " ";

        /// <summary>
        /// Gets/sets the page line range separator string.
        /// </summary>
        public string PageLineRangeSeparator { get; set; } = " ";

        /// <summary>
        /// Gets/sets the string prefix to include in the line(s).
        /// </summary>
        public string LinePrefix { get; set; } = "";

        /// <summary>
        /// Gets/sets the string suffix to include in the line(s).
        /// By default this is the Environment.NewLine character.
        /// </summary>
        public string LineSuffix { get; set; } = Environment.NewLine;
    }

    /// <summary>
    /// Defines an exception thrown when the <see cref = "DesignationSerializer" />
    /// encounters a problem while serializing data.
    /// </summary>
    public class DesignationSerializerException : Exception
    {
    }

    /// <summary>
    /// Serializes designation scripts into Edit Decision List lines and parses their tags.
    /// </summary>
    public static class DesignationSerializer
    {
        /// <summary>
        /// Serializes the specified script object into lines suitable for support in a Edit Decision List (.EDL).
        /// </summary>
        /// <param name="script">The script object to serialize.</param>
        /// <param name="options">The serialization options.</param>
        /// <returns>Lines of text that can be used in an editing list.</returns>
        public static IReadOnlyArray<string> SerializeLines(DesignationScript script, DesignationSerializerOptions options = default)
        {
            if (script == null)
            {
                return ReadOnlyArray<string>.Empty;
            }

            var scenes = script.Children.ReadOnly;
            DesignationScript lastScript = null;
            Deposition lastDeposition = null;
            var lastHighlighterId = 0;
            // A null options argument falls back to the default space separators and a newline
            // suffix.
            options ??= DesignationSerializerOptions.Default;

            // Base the serializable representation of the active Script on structured Scenes, not each individual Designation.
            // Given designations can be highlighted multiple ways, we consume Designations disregarding highlighting.
            // On the other hand, we must retain important Designation Highlighter context as Designations are consumed.
            if (scenes.Count == 0)
            {
                // A script with no scenes still serializes its ID line, so the script identity is
                // kept.
                return new[] { SerializeScriptIdName(script, options) }.AsReadOnlyArray();
            }

            var list = new List<string>();
            foreach (var scene in scenes)
            {
                // Scenes without a designation, limit or highlighter are skipped and add no lines
                // at all.
                var designation = scene.Attachment as Designation;
                var deposition = designation?.Parent?.Parent;
                var limit = designation?.Limit;

                // Before serializing any highlighters, ensure the script has been serialized first.
                if (limit is not null && limit.HasHighlighter && script is not null && deposition is not null)
                {
                    var highlighterId = limit.HighlighterId;
                    var scriptId = script.AutoId;
                    // lastScript starts null, so the first qualifying scene writes the ID line. If
                    // no scene qualifies, the result has no ID line.
                    if (scriptId != lastScript?.AutoId)
                    {
                        // Changing script, reset highlighter tracker
                        lastScript = script;
                        lastDeposition = null;
                        lastHighlighterId = 0;

                        list.Add(SerializeScriptIdName(script, options));
                    }

                    // A transcript tag is written only when the deposition changes. Consecutive
                    // ranges from the same deposition share one tag.
                    if (deposition.AutoId != lastDeposition?.AutoId)
                    {
                        lastDeposition = deposition;
                        list.Add(SerializeDepositionId(deposition, options));
                    }

                    // The tracker starts at 0, so a highlighter id of 0 never emits an hl tag
                    // until another id has appeared.
                    if (highlighterId != lastHighlighterId)
                    {
                        // changing highlighter
                        lastHighlighterId = highlighterId;
                        list.Add(SerializeHighlighterId(highlighterId, options));
                    }

                    // Example output sequence: "[ID=12 Opening]", "[transcript=D1]", "[hl=3]", "5
                    // 10 7 2".
                    list.Add(SerializePageLineRange(limit.PageLineRange, options));
                }
            }

            return list.AsReadOnlyArray();
        }

        /// <summary>
        /// Serializes the specified range into PageLineRange.
        /// </summary>
        public static string SerializePageLineRange(PageLineRange range, DesignationSerializerOptions options = default)
        {
            options ??= new DesignationSerializerOptions();
            // The prefix goes only before the begin and the suffix only after the end. With
            // Friendly options, page 5 line 10 to page 7 line 2 becomes "5:10 to 7:2".
            var begin = $"{options.LinePrefix}{range.Begin.Page}{options.PageLineSeparator}{range.Begin.Line}";
            var separator = options.PageLineRangeSeparator;
            var end = $"{range.End.Page}{options.PageLineSeparator}{range.End.Line}{options.LineSuffix}";

            return begin + separator + end;
        }

        /// <summary>
        /// Serializes the specified script name and metadata into line format.
        /// A valid transcript must be referenced and loaded before a highlighter can be assigned to the script Designation.        
        /// </summary>
        public static string SerializeScriptIdName(IScriptRecord script, DesignationSerializerOptions options = default)
        {
            return SerializeScriptIdName(script?.Id, script?.Name, options);
        }

        /// <summary>
        /// Serializes the specified script id and name into line format.
        /// </summary>
        public static string SerializeScriptIdName(string scriptId, string scriptName = default, DesignationSerializerOptions options = default)
        {
            // Trim drops the space when the name is null, so id "12" gives "[ID=12]". Null options
            // produce no prefix or suffix.
            return $"{options?.LinePrefix}[ID={(scriptId + " " + scriptName).Trim()}]{options?.LineSuffix}";
        }

        /// <summary>
        /// Serializes the specified deposition's Id into a transcript tag line.
        /// </summary>
        public static string SerializeDepositionId(Deposition deposition, DesignationSerializerOptions options = default)
        {
            return SerializeDepositionId(deposition?.Id, options);
        }

        /// <summary>
        /// Serializes the specified deposition's Id into a transcript tag line.
        /// </summary>
        public static string SerializeDepositionId(string depositionId, DesignationSerializerOptions options = default)
        {
            return $"{options?.LinePrefix}[transcript={depositionId}]{options?.LineSuffix}";
        }

        /// <summary>
        /// Serializes the specified highlighter's Id into a highlighter tag line.
        /// </summary>
        public static string SerializeHighlighterId(Highlighter highlighter, DesignationSerializerOptions options = default)
        {
            return SerializeHighlighterId(highlighter?.Id ?? 0, options);
        }

        /// <summary>
        /// Serializes the specified highlighter Id into a highlighter tag line.
        /// </summary>
        public static string SerializeHighlighterId(int highlighterId, DesignationSerializerOptions options = default)
        {
            return $"{options?.LinePrefix}[hl={highlighterId}]{options?.LineSuffix}";
        }

        /// <summary>
        /// Deserializes highlighter Ids into highlighters from the specified lines.
        /// </summary>
        public static bool TryParseHighlighter(string line, out Highlighter highlighter, IReadOnlyArray<Highlighter> highlighters)
        {
            var id = string.Empty;

            highlighter = null;

            // Both the short "hl" and the long "highlighter" tag names are accepted.
            if (!TryParseTag(line, "hl", out id) && !TryParseTag(line, "highlighter", out id))
            {
                return false;
            }

            // A numeric value is matched only by Id. If no Id matches, there is no fallback to a
            // description match.
            if (int.TryParse(id, out var highlighterId))
            {
                // Find based on number
                highlighter = highlighters.FirstOrDefault(h => h.Id == highlighterId);
                return highlighter is not null;
            }

            // See if any match by name (case-insensitive)
            highlighter = highlighters.FirstOrDefault(h => id.Equals(h.Description, System.StringComparison.OrdinalIgnoreCase));
            return highlighter is not null;
        }

        /// <summary>
        /// Deserializes deposition Ids into depositions from the specified lines.
        /// </summary>
        public static bool TryParseDeposition(string line, out Deposition deposition, IReadOnlyArray<Deposition> depositions)
        {
            deposition = null;

            if (!TryParseTag(line, "transcript", out var id))
            {
                return false;
            }

            // The Id match takes priority. The name is tried only when no Id matches, ignoring
            // case in both cases.
            deposition = depositions.FirstOrDefault(d => string.Equals(id, d.Id, StringComparison.OrdinalIgnoreCase));

            if (deposition is null)
            {
                // Fall back to matching the deposition by name
                deposition = depositions.FirstOrDefault(d => string.Equals(id, d.Name, StringComparison.OrdinalIgnoreCase));

                if (deposition is null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Deserializes script Ids and Names into script from the specified lines.
        /// </summary>
        public static bool TryParseScriptIdName(string line, out string id, out string name)
        {
            id = string.Empty;
            name = string.Empty;

            if (!TryParseTag(line, "id", out id))
            {
                return false;
            }

            // Split on the first space only. For example, "12 Opening Statement" gives id "12" and
            // name "Opening Statement". A value with no space keeps name empty.
            var separator = id.IndexOf(' ');
            if (separator > 0 && separator < (id.Length - 1))
            {
                // Suffix is name
                name = id[(separator + 1)..];
                // Tokenized space-separated portion, from parsed tag, is the Id portion
                id = id[..separator];
            }

            return true;
        }

        /// <summary>
        /// Indicates whether the line has a valid highlighter id metadata tag.
        /// </summary>
        public static bool IsHighlighterTag(string line)
        {
            return TryParseTag(line, "hl", out var _) || TryParseTag(line, "highlighter", out var _);
        }

        /// <summary>
        /// Indicates whether the line has a valid script id metadata tag.
        /// </summary>
        public static bool IsScriptTag(string line)
        {
            return TryParseTag(line, "id", out var _);
        }

        /// <summary>
        /// Indicates whether the line has a valid deposition id metadata tag.
        /// </summary>
        public static bool IsTranscriptTag(string line)
        {
            return TryParseTag(line, "transcript", out var _);
        }

        /// <summary>
        /// For example, "[hl=3]" gives tag "hl" and value "3". The split uses the first '=', so the
        /// value itself may contain '='.
        /// </summary>
        private static bool TryParseTag(string line, string tagName, out string tagValue)
        {
            tagValue = string.Empty;

            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }

            line = line.Trim();

            var separator = line.IndexOf('=');
            if (separator < 0)
            {
                return false;
            }

            // The brackets must enclose the whole trimmed line. Text before or after the tag makes
            // the line not a tag.
            if (line.First() != '[' || line.Last() != ']')
            {
                return false;
            }
            var tagChars = line[1..separator].Trim();
            // Tag names match ignoring case, so "[Transcript=x]" and "[transcript=x]" are the same
            // tag.
            if (!tagChars.Equals(tagName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            var offset = separator + 1;
            tagValue = line[offset..^1].Trim();

            return true;
        }
    }
}
