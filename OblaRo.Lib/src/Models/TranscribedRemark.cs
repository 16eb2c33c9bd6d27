using OblaRo.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.Models {
    /// <summary>
    /// A remark made of transcribed words.
    /// </summary>
    public class TranscribedRemark {

        /// <summary>
        /// Gets the zero based segment index.
        /// </summary>
        public int RemarkIndex { get; set; } = -1;

        public string Text { get; private set; } = string.Empty;

        /// <summary>
        /// Initializes a new empty <see cref="TranscribedRemark"/>.
        /// </summary>
        public TranscribedRemark() {}

        /// <summary>
        /// Initializes a new <see cref="TranscribedRemark"/>.
        /// </summary>
        /// <param name="words"></param>
        public TranscribedRemark(params TranscribedWord[] words) {
            // Words passed here are claimed without the ownership check that AddWord makes.
            foreach (var word in words) {
                word.Remark = this;
            }
            _words.AddRange(words);
            OnWordsChanged();
        }

        public void AddWord(TranscribedWord word) {
            // A word may belong to only one remark.
            if (word.Remark is not null) {
                throw new ArgumentException("This word already belongs to a remark.");
            }
            word.Remark = this;
            _words.Add(word);
            OnWordsChanged();
        }

        public override string ToString() {
            return $"[{Score:P0}] {_words.Select(t => t.Text).Join(" ")}";
        }

        private void OnWordsChanged() {
            // Score is the mean word score, or 0 for a remark with no words.
            Score = _words.Select(t => t.Score).DefaultIfEmpty(0).Average();
            var range = TimeRange.Empty;
            // Reconstruct the remark range by first word and last word, don't use adjacency.
            if (_words.Count > 0) {
                var s = _words.FirstOrDefault()?.Range.Begin ?? TimeSpan.Zero;
                var e = _words.LastOrDefault()?.Range.End ?? s;
                // If the last word ends before the first begins, the range stays empty instead of
                // being reversed.
                if (e >= s) {
                    range = new TimeRange(s, e);
                }
            }
            Range = range;
            Text = _words.Select(w => w.Text).Join(" ");
        }

        private readonly List<TranscribedWord> _words = new();

        public IReadOnlyList<TranscribedWord> Words => _words;

        public TimeRange Range { get; private set; }

        public float Score { get; private set; }
    }
}
