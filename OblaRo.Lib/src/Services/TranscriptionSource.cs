using OblaRo.Extensions;
using OblaRo.IO;
using System;
using System.Threading.Tasks;
using System.Xml.XPath;

namespace OblaRo.Services {

    /// <summary>
    /// A transcription input.
    /// </summary>
    public class TranscriptionSource : Disposable {

        /// <summary>
        /// Initializes a new <see cref="TranscriptionSource"/>.
        /// </summary>
        public TranscriptionSource(string audioPath, string originalPath, TimeRange range) {
            AudioPath   = audioPath;
            OriginalPath= originalPath;
            Range       = range;
        }

        /// <summary>
        /// The intermediate audio file is deleted in the background with retries, since it may
        /// still be locked; failures are logged rather than thrown.
        /// </summary>
        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
            if (!disposing) return;
            Task.Run(() => {
                FileHelper.DeleteWithRetries(AudioPath, 1_000, 10_000)
                          .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            });
        }

        /// <summary>
        /// The media path the audio was extracted from; Range refers to this file's timeline.
        /// </summary>
        public string OriginalPath { get; }

        /// <summary>
        /// The path to the intermediate audio file.
        /// </summary>
        public string AudioPath { get; }

		/// <summary>
		/// The time range of the source media.
		/// </summary>
		public TimeRange Range { get; }
	}
}
