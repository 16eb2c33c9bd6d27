/*
 * Fetches the transcript lines of a designation or deposition, trying a transcript load when a
 * deposition's transcript holds no lines yet. A designation is resolved through its parent's
 * parent before the deposition overload runs.
 */
using System.Diagnostics.CodeAnalysis;

using OblaRo.Collections;
using OblaRo.Dto;

namespace OblaRo.Models
{
    public static class TranscriptExtensions
    {
        public static bool TryGetTranscriptLines(this Designation d, out IReadOnlyArray<TranscriptLine> lines)
        {
            return TryGetTranscriptLines(d?.Parent?.Parent, out lines);
        }

        public static bool TryGetTranscriptLines(this Deposition d, out IReadOnlyArray<TranscriptLine> lines)
        {
            Transcript? transcript = d?.Transcript;

            // A null designation, parent or transcript falls through to the empty result here. A
            // load is tried only when the transcript has no lines.
            if (transcript is null
                || (transcript.Lines.Count == 0
                        && !Transcripts.TranscriptToolkit.TryLoadTranscriptDto(d!, out TranscriptDto _, false)))
            {
                lines = ReadOnlyArray<TranscriptLine>.Empty;
                return false;
            }

            lines = transcript.Lines.ReadOnly;
            // After a successful load the lines are read again from the same transcript, so true
            // still requires them to be non-empty.
            return lines.Count > 0;
        }
    }
}
