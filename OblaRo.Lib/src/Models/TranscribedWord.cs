/*
 * Holds one transcribed word as text, time range and score, and merges words: Concat passes both
 * words to the private constructor, which joins their text with no separator, averages their
 * scores and spans their times. Remark starts null and is set by the remark that takes the word.
 */
using System;
using System.Linq;

namespace OblaRo.Models {
    /// <summary>
    /// A word.
    /// </summary>
    public class TranscribedWord {

        /// <summary>
        /// Initializes a new <see cref="TranscribedWord"/>.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="range"></param>
        /// <param name="score"></param>
        public TranscribedWord(string text, TimeRange range, float score = 0f) {
            Score = score;
            Range = range;
            Text = text;
        }

        private TranscribedWord(params TranscribedWord[] words) {
            // Begins of zero or less are skipped, and with none left the range starts at
            // TimeSpan.Zero; for example, begins of 0 and 1.2s give 1.2s.
            var begin = words.Select(s => s.Begin).Where(t => t > TimeSpan.Zero).DefaultIfEmpty().Min();
            var end = words.Select(s => s.End).Where(t => t > TimeSpan.Zero).DefaultIfEmpty().Max();
            Range = new TimeRange(begin, end);
            Text = String.Join("", words.Select(s => s.Text));
            Score = words.Select(t => t.Score).DefaultIfEmpty(0).Average();
        }

		public TranscribedWord Concat(TranscribedWord after) {
            return new TranscribedWord(this, after);
		}

		public override string ToString() {
            return $"[{Range}] {Text}";
        }

        public TimeSpan Begin => Range.Begin;

        public TimeSpan End => Range.End;

        public TimeRange Range { get; }

        public string Text { get; }

        public float Score { get; }

        public TranscribedRemark? Remark { get; set; }
    }
}
