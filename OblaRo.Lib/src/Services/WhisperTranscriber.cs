/*
 * Turns audiovisual media into transcribed remarks with a local Whisper model. The path-based
 * Transcribe extracts a mono WAV into a temp folder through PrepareAudio. The source-based
 * Transcribe then loads or reuses a processor, and TranscribeAudio streams segments from it: it
 * drops bracketed or sung passages, corrects segment times, merges segments into words and words
 * into remarks, and raises TranscribedWord and TranscribedRemark as each one closes. The
 * processor, its factory and its model type are cached in fields that GetProcessor rebuilds when
 * the Model setting changes.
 */
using Humanizer.Bytes;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Whisper.net;
using Whisper.net.Ggml;

namespace OblaRo.Services {
    /// <summary>
	/// The Whisper transcriber service.
	/// </summary>
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(ITranscriber) })]
	public class WhisperTranscriber : ServiceBase, ITranscriber {
        /// <summary>
        /// Raised when a remark has been transcribed.
        /// </summary>
        public event EventHandler<TranscribedRemarkEventArgs>? TranscribedRemark;

        /// <summary>
        /// Raised when a word has been transcribed.
        /// </summary>
        public event EventHandler<TranscribedWordEventArgs>? TranscribedWord;

        /// <summary>
        /// Initializes a new <see cref="WhisperTranscriber"/>.
        /// </summary>
        public WhisperTranscriber(Settings.TranscriberSettings settings, IMediaContext mediaContext, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext) {
			Settings = settings;
			MediaContext = mediaContext;
		}

		/// <summary>
		/// Gets a <see cref="TranscriptionSource"/> for the given path and time range.
		/// </summary>
		/// <param name="inputPath">
		/// The input file path.
		/// </param>
		/// <param name="outputPath">
		/// The output file path to use.
		/// </param>
		/// <param name="range">
		/// The time range of the input media.
		/// </param>
		/// <param name="status"></param>
		/// <returns>
		/// A new <see cref="TranscriptionSource"/> instance that must be disposed.
		/// </returns>
		public async Task<TranscriptionSource> PrepareAudio(string inputPath, string outputPath, TimeRange range, IExecutionStatus status) {

			var encodingParams = new AudiovisualEncodingParameters();

			var layer = new AudiovisualLayer(inputPath, range, AudiovisualLayerType.AudioOnly);

			// The audio becomes 16 kHz mono 16-bit PCM WAV, and 256000 bits per second equals
			// 16000 samples × 16 bits × 1 channel.
			encodingParams.SetDefaultAudioQuality(AudioCodec.Pcm_s16le);
			encodingParams.AudioEncoding       = AudioCodec.Pcm_s16le;
			encodingParams.AudioChannels       = 1;
			encodingParams.AudioSamplesPerSecond = 16000;
			encodingParams.AudioBitsPerSecond  = 256000;
			encodingParams.Format              = AudiovisualFileFormat.Wav;

			await MediaContext.MediaProvider.GetAudiovisualEncoder()
							  .EncodeAudio(
								layer: layer,
								outputFilePath: outputPath,
								param: encodingParams,
								status: status
								);

			// The range is clipped to the duration actually encoded; for example, a range of
			// 10s–70s with 45s of output becomes 10s–55s.
			var info = MediaContext.AudiovisualProbe.GetMediaInfo(outputPath, true, status.CancellationToken);
			if (range.Duration > info.Duration) {
				range = new TimeRange(range.Begin, range.Begin + info.Duration);
			}

			// The WAV at outputPath now belongs to the returned source, whose disposal deletes it
			// in the background.
			return new TranscriptionSource(outputPath, inputPath, range);
		}

		/// <summary>
		/// Transcribes the given audiovisual media.
		/// </summary>
		/// <param name="audiovisualPath">
		/// The media source path.
		/// </param>
		/// <param name="range">
		/// The time range of audio to transcribe.
		/// </param>
		/// <param name="status">
		/// The execution status.
		/// </param>
		/// <returns>
		/// A task containing the list of transcribed remarks.
		/// </returns>
		public async Task<List<TranscribedRemark>> Transcribe(string audiovisualPath, TimeRange range, IExecutionStatus status) {

			// The temp folder holding the extracted WAV is disposed in the finally block, whether
			// transcription succeeds or throws.
			TempFolder tmp = new TempFolder(OblaRoContext.FileManager);

			try {

				string source = tmp.GetFirstAvailableFilePathWithExtension(".wav");

				Log.DebugOut($"SYNC: Saving audio to '{source}'...");

				status.Message = "Extracting audio...";
				// Extraction reports into the first 15% of progress, and transcription reports
				// through ToRemaining once PercentComplete is set to 0.15.
				TranscriptionSource transcriptionSource = await PrepareAudio(audiovisualPath, source, range, status.ToRange(0.15f));

				status.PercentComplete = 0.15f;
				return await Transcribe(transcriptionSource, status.ToRemaining());
			} finally {
				tmp.Dispose();
			}
		}

		/// <summary>
		/// Transcribes the given audiovisual media.
		/// </summary>
		/// <param name="source">
		/// The source object.
		/// </param>
		/// <param name="status">
		/// The execution status.
		/// </param>
		/// <returns>
		/// A task containing the list of transcribed remarks.
		/// </returns>
		public async Task<List<TranscribedRemark>> Transcribe(TranscriptionSource source, IExecutionStatus status) {

			status.Message = "Loading model...";
			WhisperProcessor processor = await GetProcessor(status);

			// Progress is reset to 0 after the model loads and set to 1 after all segments are
			// read; TranscribeAudio fills in the values between.
			status.PercentComplete = 0f;
			Log.DebugOut("SYNC: Running model...");

			status.Message = "Transcribing audio...";
			// Range.Begin is passed as the offset, so word times are in the original media's time
			// rather than the extracted audio's.
			var remarks = await TranscribeAudio(source.AudioPath, source.Range.Begin, processor, status);
			status.PercentComplete = 1f;
			return remarks;
		}

		// Returns an empty collection when the model file exists, otherwise just the model
		// resource; GetModel throws InvalidOperationException first if the Model setting names no
		// known model.
		public IReadOnlyCollection<TranscriberResource> GetMissingResources() {
			var model = GetModel();
			return System.IO.File.Exists(model.Path) ? Array.Empty<TranscriberResource>()
						         : new[] { model };
		}

		// Builds currentWord from consecutive segments until one starts with a space, then pushes
		// that word into currentRemark. A remark closes on a long enough gap with enough words, on
		// too many words, or on a " >>" segment.
		protected async Task<List<TranscribedRemark>> TranscribeAudio(string audioPath, TimeSpan audioOffset, WhisperProcessor processor, IExecutionStatus status) {

			var remarks            = new List<TranscribedRemark>();
			TranscribedWord? currentWord   = null;
			TranscribedRemark? currentRemark = null;

			var info       = MediaContext.AudiovisualProbe.GetMediaInfo(audioPath, status.CancellationToken);
			var duration   = info.Duration;
			using var fs   = File.OpenRead(audioPath);

			// Moves the pending word into the open remark, creating the remark if none is open,
			// and raises TranscribedWord; on isEndOfRemark it adds the remark to the list and
			// raises TranscribedRemark, and the word slot is cleared either way.
			void pushWord(bool isEndOfRemark, bool isEndOfTranscription) {
				if (currentWord is not null) {

					currentRemark ??= new TranscribedRemark();
					currentRemark.AddWord(currentWord);
					TranscribedWord?.Invoke(this, new TranscribedWordEventArgs(currentWord, status.PercentComplete));

					if (isEndOfRemark) {
						var remark    = currentRemark;
						currentRemark = null;
						remarks.Add(remark);
						TranscribedRemark?.Invoke(this, new TranscribedRemarkEventArgs(remark, status.PercentComplete));
					}
				}
				currentWord = null;
			}

			// Maps an opening prefix, a space plus a bracket or note sign, to the text that closes
			// it.
			Dictionary<string, string> delimiters = new() {
                    { " [", "]" },
					{ " (", ")" },
					{ " ♪", "♪" }
                };

			// endsWith holds the closing text while a passage is being skipped, and
			// lastSegRangeEnd keeps each segment's corrected times from going back past the one
			// before.
			string? endsWith = null;
			var lastSegRangeEnd = TimeSpan.Zero;

			await foreach (var segment in processor.ProcessAsync(fs, status.CancellationToken)) {
				if (status.CancellationToken.IsCancellationRequested) break;

				// Skip anything enclosed in [], (), or ♪♪.
				if (endsWith is not null) {
					// The closing segment is dropped as well, and processing resumes with the next
					// segment.
					if (segment.Text.EndsWith(endsWith)) {
						endsWith = null;
					}
					continue;
				}
				if (segment.Text.Length >= 2) {
					var prefix = segment.Text[0..2];
					if (delimiters.TryGetValue(prefix, out string? end)) {
						// A skip starts only when the closing text is absent from the rest of the
						// segment, so a segment such as " [music]" that closes itself passes on.
						if (!segment.Text[prefix.Length..].Contains(end!)) {
							endsWith = end;
							continue;
						}
					}
				}

				// Each segment starts no earlier than the previous corrected end, because only
				// corrected ends are stored.
				var segRange = GetSegmentRange(segment, lastSegRangeEnd);
				lastSegRangeEnd = segRange.End;
				var adjSegRange = new TimeRange(segRange.Begin + audioOffset, segRange.End + audioOffset);

				// A segment with a space as its first or second character starts a new word, so
				// the pending word is pushed first; other segments are joined onto the pending
				// word by Concat.
				if (segment.Text.Length > 1 && (segment.Text[0] == ' ' || segment.Text[1] == ' ') && currentWord is not null) {
					// Example: with RemarkThreshold 1s, a word ending at 12.0s and a segment
					// starting at 13.4s, the gap is 1.4s. That gap closes the remark only if the
					// remark already holds RemarkWordCountMinimum words, not counting the pending
					// one.
					var elapsed    = segRange.Begin + audioOffset - currentWord.End;
					var wordCount  = currentRemark?.Words.Count ?? 0;
					var hasEnoughTime = elapsed >= Settings.RemarkThreshold;
					var hasEnoughWords = wordCount >= Settings.RemarkWordCountMinimum;
					var hasTooManyWords = wordCount >= Settings.RemarkWordCountMaximum;
					var endOfRemarkMarker = segment.Text == " >>";
					// && binds tighter than ||, so the time gap counts only together with enough
					// words, while the maximum count or the " >>" marker closes a remark on its
					// own.
					var isEndOfRemark = hasEnoughWords && hasEnoughTime || hasTooManyWords || endOfRemarkMarker;
					pushWord(isEndOfRemark, false);
				}

				float score = segment.Probability;
				// After leading punctuation, spaces and '>' are trimmed, a segment left empty adds
				// no word but still moves progress forward.
				var text = segment.Text.TrimStart(';', ':', '.', '?', ',', ' ', '-', '_', '\'', '>');
				if (text.Length > 0) {
					var word    = new TranscribedWord(text, adjSegRange, score);
					// Joining uses no separator, so " trans" followed by "cribed" forms
					// "transcribed".
					currentWord = currentWord?.Concat(word) ?? word;
				}
				// Progress uses segment time before the offset, divided by the extracted audio's
				// duration, so it runs from 0 toward 1 for any range start.
				status.PercentComplete = (float)(segRange.End.TotalSeconds / duration.TotalSeconds);
			}
			// The loop only breaks on cancellation, and this check comes before the final push, so
			// a cancelled run does not flush its last word.
			status.ThrowIfCancellationRequested();
			// Pushes the pending word as the end of the last remark; if no word is pending, the
			// call adds nothing.
			pushWord(true, true);
			return remarks;
		}

		// Clamps a segment so it starts no earlier than the previous end, does not run backwards
		// and lasts at most WordDurationMax, and logs any change.
		private TimeRange GetSegmentRange(SegmentData segment, TimeSpan previousSegmentEnd) {

			string issue = string.Empty;

			var segmentBegin = segment.Start;
			var segmentEnd   = segment.End;

			if (segmentBegin < previousSegmentEnd) {
				segmentBegin = previousSegmentEnd;
			}

			// Example: with a previous end of 5.0s, a start of 5.4s, an end of 5.2s and a maximum
			// of 1s, begin falls back to 5.0s. End becomes 5.2s, the earliest raw time within 1s
			// of the new begin; with no such time it would be 5.0s.
			if (segmentEnd < segmentBegin) {
				var ranges = new TimeSpan?[] { segmentEnd, segmentBegin };
				segmentBegin = previousSegmentEnd;
				segmentEnd = ranges.OrderBy(t => t).FirstOrDefault(e => e >= segmentBegin && e <= segmentBegin + Settings.WordDurationMax) ?? previousSegmentEnd;
			}

			// Example: a begin of 3.0s, an end of 6.0s and a maximum of 1s give an end of 4.0s.
			if (segmentBegin + Settings.WordDurationMax < segmentEnd) {
				segmentEnd = segmentBegin + Settings.WordDurationMax;
			}

			if (segmentBegin != segment.Start || segmentEnd != segment.End) {
				issue = $" (corrected from {segment.Start:hh\\:mm\\:ss\\.fff} to {segment.End:hh\\:mm\\:ss\\.fff})";
			}

			if (issue.Length > 0) {
				Log.DebugOut($"[whisper] {segmentBegin:hh\\:mm\\:ss\\.fff} to {segmentEnd:hh\\:mm\\:ss\\.fff}{issue}: \"{segment.Text}\"");
			}

			return new TimeRange(segmentBegin, segmentEnd);
		}

		// The processor and factory are released before the base disposal runs.
		protected override async ValueTask DisposeAsyncCore() {
			await DestroyProcessor();
			await base.DisposeAsyncCore();
		}

		// Once the fields are cleared, GetProcessor sees null and builds a new processor instead
		// of returning one that is being disposed; _model is left as it was.
		private async Task DestroyProcessor() {

			// Nullify first to prevent another process from using it.
			var worker  = _processor;
			var factory = _factory;
			_factory    = null;
			_processor  = null;

			factory?.Dispose();

			if (worker is not null) {
				await worker.DisposeAsync();
			}
		}

		private async Task<WhisperProcessor> GetProcessor(IExecutionStatus status) {

			// The setting is read through TryGetModelType, so names such as "ggml-base.en" are
			// accepted here as well.
			if (!TryGetModelType(out GgmlType modelType)) {
				throw new InvalidOperationException("No such model type.");
			}

			var processor = _processor;
			// _model is null before the first build, so the first call always takes this branch,
			// with nothing cached to destroy.
			if (_model != modelType) {
				processor = null;
				await DestroyProcessor();
			}

			if (processor is not null) {
				return processor;
			}

			var modelResource = GetModel();
			var path          = modelResource.Path;
			// A missing model file raises an exception carrying the same resource that
			// GetMissingResources would report.
			if (!System.IO.File.Exists(path)) {
				throw new TranscriberResourceNotFoundException(modelResource);
			}
			Log.DebugOut("SYNC: Model = " + Path.GetFileName(path));

			// The factory is stored at once so DestroyProcessor can release it. The builder fixes
			// English, temperature 0.2, token timestamps and a maximum segment length of 4, so
			// TranscribeAudio gets short pieces to join into words.
			var factory = _factory = WhisperFactory.FromPath(path);
			var builder = factory.CreateBuilder()
								 .WithLanguage("en")
								 .WithTemperature(0.2f)
								 .WithTokenTimestamps()
								 .WithMaxSegmentLength(4);

			status.Message = string.Empty;
			processor = builder.Build();
			// The processor and the model type it was built for are cached together and reused
			// until the Model setting names another type.
			_processor = processor;
			_model = modelType;
			return processor;
		}

		// The local file is Resources/ggml/<name>.bin under the user storage folder, and that
		// folder is created if it is absent; the source is a resource format string filled with
		// the file name.
		private TranscriberResource GetModel() {

			if (!TryGetModelName(out string name, out ByteSize size)) {
				throw new InvalidOperationException("Unknown model.");
			}

			var filename   = name + ".bin";
			var path       = Path.Combine(OblaRoContext.Paths.UserStorageFolder, "Resources", "ggml", filename);
			OblaRoContext.FileManager.EnsureFolder(Path.GetDirectoryName(path)!);
			var source     = string.Format(Properties.Resources.App_Server_GgmlPath, filename);

			return new(path, source, size);
		}

		// Maps each listed model type to its file name and expected size, and English-only
		// variants share their multilingual counterpart's size. Any other type returns false with
		// an empty name and ByteSize.MinValue.
		private bool TryGetModelName(out string name, out ByteSize size) {

			name = string.Empty;
			size = ByteSize.MinValue;

			if (!TryGetModelType(out GgmlType type)) {
				return false;
			}

			switch (type) {
				case GgmlType.Tiny:
					name = "ggml-tiny";
					size = ByteSize.FromBytes(77704715);
					return true;
				case GgmlType.TinyEn:
					name = "ggml-tiny.en";
					size = ByteSize.FromBytes(77704715);
					return true;
				case GgmlType.Base:
					name = "ggml-base";
					size = ByteSize.FromBytes(147964211);
					return true;
				case GgmlType.BaseEn:
					name = "ggml-base.en";
					size = ByteSize.FromBytes(147964211);
					return true;
				case GgmlType.Small:
					name = "ggml-small";
					size = ByteSize.FromBytes(487614201);
					return true;
				case GgmlType.SmallEn:
					name = "ggml-small.en";
					size = ByteSize.FromBytes(487614201);
					return true;
				case GgmlType.Medium:
					name = "ggml-medium";
					size = ByteSize.FromBytes(1533775781);
					return true;
				case GgmlType.MediumEn:
					name = "ggml-medium.en";
					size = ByteSize.FromBytes(1533775781);
					return true;
				case GgmlType.LargeV1:
					name = "ggml-large-v1";
					size = ByteSize.FromBytes(3094623691);
					return true;
				case GgmlType.LargeV2:
					name = "ggml-large-v2";
					size = ByteSize.FromBytes(3094623691);
					return true;
				case GgmlType.LargeV3:
					name = "ggml-large-v3";
					size = ByteSize.FromBytes(3094623691);
					return true;
				default:
					return false;
			}
		}

		// The setting is lower-cased and its "ggml-" prefix and dots are dropped before a
		// case-insensitive parse; for example, "ggml-base.en" becomes "baseen", which parses as
		// BaseEn.
		private bool TryGetModelType(out GgmlType type) {

			var s = Settings.Model?.ToLower() ?? string.Empty;

			const string prefix = "ggml-";
			if (s.StartsWith(prefix)) {
				s = s[prefix.Length..];
			}

			s = s.Replace(".", "");

			return Enum.TryParse(s, true, out type);
		}

		private IMediaContext MediaContext { get; }

		public Settings.TranscriberSettings Settings { get; }

		// The three fields are set together in GetProcessor, while DestroyProcessor clears only
		// the factory and processor.
		private WhisperFactory? _factory;
		private GgmlType? _model;
		private WhisperProcessor? _processor;
	}
}
