/*
 * Aligns a transcript to its audio by running fixed stages in order. The transcript is tokenized
 * and turned into a bigram language model, and the chosen audio span is saved to a temporary WAV
 * and transcribed by a pool of Kaldi workers. The recognized words are then diff-aligned to the
 * transcript, realigned in a second Kaldi pass, adjacency-optimized and converted into a
 * Transcription. AlignInternal creates the temp folder, language-model path and audio path once
 * and passes them to each stage, so later stages depend on files written by earlier ones. Each
 * stage gets its own slice of the caller's progress and checks for cancellation before it starts.
 * Lexicon and model resources are loaded once per instance and shared by every stage and every
 * later call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Transcripts.Gentle
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IForcedAligner))]
    public partial class GentleForcedAligner : IForcedAligner
    {
        /// <summary>
        /// Guards only the one-time load of _resources in GetResources.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Stays null until the first GetResources call, then is reused for every later alignment
        /// on this instance.
        /// </summary>
        private IGentleResources _resources;

        public GentleForcedAligner(IForcedAlignerSettings settings, ISystemInfo systemInfo, IFileManager fileManager)
        {
            Settings = settings;
            SystemInfo = systemInfo;
            FileManager = fileManager;
        }

        /// <summary>
        /// Passing null makes AlignInternal use the source's own SyncTranscriptTimeRange for the
        /// audio span.
        /// </summary>
        public Task<Transcription> Align(TranscriptionSource source, ILineSink log, IExecutionStatus status) =>
            Align(source, null, log, status);

        public async Task<Transcription> Align(TranscriptionSource source, TimeRange? transcriptTimeRange, ILineSink log, IExecutionStatus status)
        {
            // Alignment gets 0.8 of the caller's progress and refinement the remaining 0.2. Refine
            // takes the aligned result as input, so it can only run after alignment finishes.
            var aligned = await AlignInternal(source, transcriptTimeRange, log, status.ToRange(0.8f));
            return await Refine(aligned, source, log, status.ToRange(0.2f));
        }

        private async Task<Transcription> AlignInternal(TranscriptionSource source, TimeRange? transcriptTimeRange, ILineSink log, IExecutionStatus status)
        {
            status.ThrowIfCancellationRequested();

            // The folder is disposed when this method returns, so every stage that reads the fst
            // graph or the WAV file has to run inside this method.
            using var temp = new TempFolder(FileManager);

            var res = GetResources();
            // A stage logs its detail lines only when the matching setting is on. Otherwise it
            // receives null and skips them, while summary lines still go to the caller's log.
            var gentleLog = Settings.LogGentle ? log : null;
            var kaldiLog = Settings.LogKaldi ? log : null;

            // These slices cover 0 to 1 of this method's status without gaps, with transcription
            // taking the largest share (0.05 to 0.80).
            var prepStatus = status.ToRange(0, 0.05f);
            var transcribeStatus = status.ToRange(0.05f, 0.80f);
            var alignPass1Status = status.ToRange(0.80f, 0.88f);
            var alignPass2Status = status.ToRange(0.88f, 0.96f);
            var optimizeStatus = status.ToRange(0.96f, 1.00f);

            var fstFolderPath = temp.AddSubfolder("fst").Path;

            // The metasentence is the tokenized transcript used again by both alignment passes and
            // by nothing else here. genHclgPath is the graph under "fst" that both Kaldi worker
            // queues decode against.
            var (metasentence, genHclgPath) = PrepareTranscript(source, fstFolderPath, gentleLog, res, prepStatus);

            var audioPath = temp.GetFirstAvailableFilePath("audio.wav");

            // The same range is used to cut the audio and, in BuildTranscription, as the time
            // offset of the aligned words.
            var audioTimeRange = transcriptTimeRange ?? source.SyncTranscriptTimeRange;

            var (words, duration) = await TranscribeAudio(source, audioTimeRange, genHclgPath, audioPath, gentleLog, kaldiLog, res, transcribeStatus);

            // Each pass takes the previous pass's word list. The duration reported by
            // transcription feeds the adjacency optimizer.
            var wordsAlignedPass1 = DiffAlign(words, metasentence, log, gentleLog, alignPass1Status);
            var wordsAlignedPass2 = Realign(wordsAlignedPass1, metasentence, genHclgPath, audioPath, fstFolderPath, log, gentleLog, kaldiLog, res, alignPass2Status);
            var wordsOptimized = OptimizeAdjacency(wordsAlignedPass2, duration, gentleLog, optimizeStatus);
            var transcription = BuildTranscription(source, audioTimeRange, wordsOptimized, log, res);

            status.PercentComplete = 1;

            return transcription;
        }

        /// <summary>
        /// Reads the source's alignable text, tokenizes it against the lexicon, and writes a bigram
        /// language model built from the resulting Kaldi token sequence into tempFolderPath. It
        /// returns the tokens and the model path for the later stages.
        /// </summary>
        private static (Metasentence metasentence, string genHclgPath) PrepareTranscript(
            TranscriptionSource source,
            string tempFolderPath,
            ILineSink gentleLog,
            IGentleResources resources,
            IExecutionStatus status)
        {
            status.ThrowIfCancellationRequested();

            if (gentleLog != null)
                gentleLog.AppendLine("[aligner] preparing transcript");

            var originalText = source.GetAlignableText();

            status.ThrowIfCancellationRequested();

            if (gentleLog != null)
                gentleLog.AppendLine("[aligner] tokenizing transcript");

            var metasentence = new Metasentence(originalText, resources.Lexicon);
            var kaldiSequence = metasentence.GetKaldiSequence();

            if (gentleLog != null)
                gentleLog.AppendLine("[aligner] creating bi-gram language model from transcript");

            // The model is built only from the transcript's own token sequence, so decoding is
            // driven toward the words and word pairs that the transcript contains.
            string genHclgPath = LanguageModel.MakeBigramLanguageModel(kaldiSequence, resources, tempFolderPath);

            status.PercentComplete = 1;

            return (metasentence, genHclgPath);
        }

        /// <summary>
        /// Writes the selected audio span to audioPath, then decodes it with a worker queue built
        /// on the transcript's graph. Audio preparation accounts for the first 0.15 of this stage's
        /// progress.
        /// </summary>
        private async Task<(List<TranscribedWord> wordsAligned, double duration)> TranscribeAudio(
            TranscriptionSource source,
            TimeRange audioTimeRange,
            string genHclgPath,
            string audioPath,
            ILineSink gentleLog,
            ILineSink kaldiLog,
            IGentleResources resources,
            IExecutionStatus status)
        {
            status.ThrowIfCancellationRequested();

            var audioPrepStatus = status.ToRange(0, 0.15f);
            var transcriptionStatus = status.ToRange(0.15f, 1);

            // Save and transcribe audio
            if (gentleLog != null)
                gentleLog.AppendLine("[aligner] preparing audio");

            await source.SaveAudio(audioTimeRange, audioPath, audioPrepStatus);
            status.ThrowIfCancellationRequested();

            if (gentleLog != null)
                gentleLog.AppendLine("[aligner] transcribing audio");

            // The queue is built for this stage alone and disposed once transcription returns.
            // Realign builds its own queue on the same graph.
            using (var queue = KaldiWorkerQueue.Build(resources, genHclgPath, GetThreadCount(), kaldiLog))
            {
                var transcriber = new MultithreadedTranscriber(queue, 20, 2, gentleLog);

                var wordsAndDuration = transcriber.Transcribe(audioPath, transcriptionStatus);

                status.PercentComplete = 1;

                return wordsAndDuration;
            }
        }

        /// <summary>
        /// Matches recognized words against the transcript tokens, forwarding the matcher's
        /// progress to status. When a sync log is present, it also logs how many transcript words
        /// ended up NotFoundInAudio.
        /// </summary>
        private List<TranscribedWord> DiffAlign(
            List<TranscribedWord> words,
            Metasentence metasentence,
            ILineSink syncLog,
            ILineSink gentleLog,
            IExecutionStatus status)
        {
            status.ThrowIfCancellationRequested();

            if (gentleLog != null)
                gentleLog.AppendLine("[aligner] diff-aligning transcription to transcript");

            // Perform the alignment
#pragma warning disable IDE0039
            Action<float> progress = p =>
            {
                // The callback writes progress under a lock on the status object itself.
                lock (status) status.PercentComplete = p;
            };
#pragma warning restore IDE0039

            // The name is fully qualified because this method, also called DiffAlign, hides the
            // type of the same name inside the class.
            var wordsAligned = OblaRo.Transcripts.Gentle.DiffAlign.Align(words, metasentence, progress);

            if (syncLog != null)
            {
                var unalignedWordCount = wordsAligned.Count(x => x.NotFoundInAudio);
                syncLog.AppendLine($"[aligner] diff-alignment: {unalignedWordCount} unaligned words (of {wordsAligned.Count})");
            }

            status.PercentComplete = 1.0f;

            return wordsAligned;
        }

        /// <summary>
        /// Second alignment pass. It builds a fresh worker queue on the same graph and hands the
        /// pass-one words, the audio and the temp folder to MultipassRealigner, then logs the
        /// remaining unaligned count.
        /// </summary>
        private List<TranscribedWord> Realign(
            List<TranscribedWord> words,
            Metasentence metasentence,
            string genHclgPath,
            string audioPath,
            string tempFolderPath,
            ILineSink syncLog,
            ILineSink gentleLog,
            ILineSink kaldiLog,
            IGentleResources resources,
            IExecutionStatus status)
        {
            status.ThrowIfCancellationRequested();

            if (gentleLog != null)
                gentleLog.AppendLine("[aligner] realigning transcription to transcript");

            using (var queue = KaldiWorkerQueue.Build(resources, genHclgPath, GetThreadCount(), kaldiLog))
            {
                var realigner = new MultipassRealigner(queue, resources, gentleLog, kaldiLog);

                var wordsRealigned = realigner.Realign(audioPath, words, metasentence, tempFolderPath, status);

                if (syncLog != null)
                {
                    var unalignedWordCount = wordsRealigned.Count(x => x.NotFoundInAudio);
                    if (syncLog != null)
                        syncLog.AppendLine($"[aligner] realignment: {unalignedWordCount} unaligned words (of {wordsRealigned.Count})");
                }

                status.PercentComplete = 1;

                return wordsRealigned;
            }
        }

        /// <summary>
        /// Adjusts the aligned words using the total audio duration measured during transcription.
        /// </summary>
        private static List<TranscribedWord> OptimizeAdjacency(
            List<TranscribedWord> words,
            double duration,
            ILineSink gentleLog,
            IExecutionStatus status)
        {
            status.ThrowIfCancellationRequested();

            if (gentleLog != null)
                gentleLog.AppendLine("[aligner] optimizing adjacency");

            var adjacencyOptimizer = new AdjacencyOptimizer(words, duration);
            var wordsOptimized = adjacencyOptimizer.Optimize(status);

            status.PercentComplete = 1;

            return wordsOptimized;
        }

        /// <summary>
        /// Modifies the list passed in by removing words that the audio contains but the transcript
        /// does not. It then maps the rest to transcript lines, offset by the start of the aligned
        /// audio span.
        /// </summary>
        private static Transcription BuildTranscription(
            TranscriptionSource source,
            TimeRange audioTimeRange,
            List<TranscribedWord> words,
            ILineSink syncLog,
            IGentleResources resources)
        {
            // Remove found-in-audio words; they'll be slotted into gaps later
            words.RemoveAll(w => w.MatchLevel == TranscriptionMatchLevel.FoundInAudioOnly);

            // Convert aligned words to a transcription
            var transcription = source.GetTranscription(words, audioTimeRange.Begin, resources.Lexicon);
            // The full alignment is written as CSV only when a sync log is supplied.
            if (syncLog != null)
                syncLog.AppendLine("[aligner] alignment:" + Str.Nl + transcription.ToCsv());

            return transcription;
        }

        /// <summary>
        /// Double-checked lazy load. The outer null check avoids taking the lock once the resources
        /// are cached, and the inner check stops two callers that both saw null from loading twice.
        /// </summary>
        private IGentleResources GetResources()
        {
            if (_resources == null)
            {
                lock (_lock)
                {
                    if (_resources == null)
                        _resources = GentleResources.Load(FileManager.Paths);
                }
            }

            return _resources;
        }

        /// <summary>
        /// Caps threads at the smaller of MaxThreadCount and the core count, then scales the cap by
        /// ResourceUtilizationPercent when it is below 1, never going under 1. Example: 8 cores,
        /// MaxThreadCount 6 and 0.5 give 3 threads. A MaxThreadCount of 0 gives 1. With 6 threads
        /// and 0.1, the product 0.6 is raised to 1.
        /// </summary>
        private int GetThreadCount()
        {
            // When no processor info is available, this falls back to Environment.ProcessorCount,
            // the logical count.
            var processorCount = SystemInfo.Processors?.PhysicalCoreCount ?? Environment.ProcessorCount;

            // The number of threads is adjusted by caller preference
            int threadCount = Math.Max(1, Math.Min(Settings.MaxThreadCount, processorCount));

            // Limit CPU usage if desired
            if (Settings.ResourceUtilizationPercent < 1)
                threadCount = (int)Math.Max(1, threadCount * Settings.ResourceUtilizationPercent);

            return threadCount;
        }

        private IForcedAlignerSettings Settings { get; }

        private ISystemInfo SystemInfo { get; }

        private IFileManager FileManager { get; }
    }
}
