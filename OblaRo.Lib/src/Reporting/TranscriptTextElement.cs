/*
 * A deposition element holding transcript lines in a list that starts empty and cannot be
 * replaced.
 */
using OblaRo.Models;
using System.Collections.Generic;

namespace OblaRo.Reporting
{
    public class TranscriptTextElement : DepositionElement
    {
        public List<TranscriptLine> Lines { get; } = new List<TranscriptLine>();
    }
}
