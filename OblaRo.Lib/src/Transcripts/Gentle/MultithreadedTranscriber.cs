/*
 * Transcribes a whole 16-bit mono PCM WAV file without reference text. It cuts the file into
 * overlapping fixed-length windows and decodes them in parallel on workers borrowed from the
 * shared Kaldi queue. Failed windows are retried with halved parallelism. Each window's words are
 * then shifted to file time, trimmed near window edges where a neighbour covers the same audio,
 * and sorted by begin time, and adjacent duplicates are removed. The result is the word list
 * together with the file duration.
 */
using System.Collections.Concurrent;

namespace OblaRo.Transcripts.Gentle;

public sealed class MultithreadedTranscriber
{
    private readonly double _chunkLenSeconds;
    private readonly double _overlapSeconds;
    private readonly IKaldiWorkerQueue _kaldiQueue;
    private readonly ILineSink? _gentleLogger;

    /// <summary>
    /// Overlap must be smaller than the chunk length, but that is checked only in Transcribe, where
    /// the step between window starts is computed.
    /// </summary>
    public MultithreadedTranscriber(IKaldiWorkerQueue kaldiQueue, double chunkLenSeconds = 20.0, double overlapSeconds = 2.0, ILineSink? gentleLogger = null)
    {
        if (chunkLenSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(chunkLenSeconds));
        if (overlapSeconds < 0) throw new ArgumentOutOfRangeException(nameof(overlapSeconds));
        _kaldiQueue = kaldiQueue ?? throw new ArgumentNullException(nameof(kaldiQueue));
        _chunkLenSeconds = chunkLenSeconds;
        _overlapSeconds = overlapSeconds;
        _gentleLogger = gentleLogger;
    }

    public (List<TranscribedWord> Words, double Duration) Transcribe(string wavPath, OblaRo.Threading.IExecutionStatus status)
    {
        if (string.IsNullOrWhiteSpace(wavPath)) throw new ArgumentNullException(nameof(wavPath));
        using var wav = new WavReader(wavPath);
        if (!wav.IsPcm16Mono) throw new InvalidDataException("WAV must be 16-bit PCM mono.");
        double duration = wav.DurationSeconds;
        double step = _chunkLenSeconds - _overlapSeconds;
        if (step <= 0) throw new InvalidOperationException("chunkLenSeconds must be greater than overlapSeconds.");
        // Windows start every step seconds. With the default 20 s windows and 2 s overlap the step
        // is 18 s, so a 100 s file gives ceil(100 / 18) = 6 windows, starting at 0, 18, 36, 54, 72
        // and 90 s. The last window reads only its remaining 10 s.
        int totalChunks = (int)Math.Ceiling(duration / step);
        totalChunks = Math.Max(totalChunks, 0);
        var chunks = new ConcurrentBag<ChunkResult>();
        int maxParallel = _kaldiQueue.Count;
        // Keeps the progress ratio from dividing by zero for an empty file.
        int total = Math.Max(1, totalChunks);
        var failedChunkIndices = new ConcurrentBag<int>();
        var errors = new ConcurrentBag<Exception>();
        _gentleLogger?.AppendLine($"[decoder/aligner] transcriber - transcribing {totalChunks} chunks with {maxParallel} threads.");
        Parallel.For(0, totalChunks, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, maxParallel),
            CancellationToken = status.CancellationToken }, (chunkIndex) =>
        {
            // A worker that succeeds goes back with Put. After any other exception it is stopped
            // and disposed, with its own errors ignored, PutNew is called in its place, and the
            // index is recorded for retry. An ObjectDisposedException is swallowed, so that window
            // contributes no words and is not retried.
            var worker = _kaldiQueue.Get();
            try
            {
                var result = TranscribeChunk(wavPath, chunkIndex, step, _chunkLenSeconds, worker);
                chunks.Add(result);
                _kaldiQueue.Put(worker);
                status.PercentComplete = Math.Min(1f, (float)chunks.Count / total);
            }
            catch (ObjectDisposedException) { }
            catch (Exception e)
            {
                try { worker.Stop(); worker.Dispose(); } catch (Exception) { }
                _kaldiQueue.PutNew();
                failedChunkIndices.Add(chunkIndex);
                errors.Add(e);
            }
        });

        // RETRY: single chances add more risk of whole transcription failing, so attempt at lower CPU load
        if (!failedChunkIndices.IsEmpty)
        {
            // Each round halves parallelism and retries only the last round's failures, so
            // starting from 8 threads the rounds run at 4, 2 and 1. Errors are reset each round,
            // so the thrown exception holds only the final round's causes.
            while (!failedChunkIndices.IsEmpty && maxParallel > 1)
            {
                maxParallel = Math.Max(1, maxParallel / 2);
                var failedIndices = failedChunkIndices.ToList();
                failedChunkIndices = new ConcurrentBag<int>();
                errors = new ConcurrentBag<Exception>();

                _gentleLogger?.AppendLine($"[decoder/aligner] transcriber - retry {failedIndices.Count} chunks with {maxParallel} threads.");

                Parallel.ForEach(failedIndices, new ParallelOptions { MaxDegreeOfParallelism = maxParallel,
                    CancellationToken = status.CancellationToken }, (chunkIndex) =>
                {
                    var worker = _kaldiQueue.Get();
                    try
                    {
                        var result = TranscribeChunk(wavPath, chunkIndex, step, _chunkLenSeconds, worker);
                        chunks.Add(result);
                        _kaldiQueue.Put(worker);
                        status.PercentComplete = Math.Min(1f, (float)chunks.Count / total);
                    }
                    catch (ObjectDisposedException) { }
                    catch (Exception e)
                    {
                        try { worker.Stop(); worker.Dispose(); } catch (Exception) { }
                        _kaldiQueue.PutNew();
                        failedChunkIndices.Add(chunkIndex);
                        errors.Add(e);
                    }
                });
            }

            if (!failedChunkIndices.IsEmpty)
            {
                throw new AggregateException($"Transcriber failed on {failedChunkIndices.Count} chunks after retries.", errors);
            }
        }

        // The bag gives no order, so windows are merged by start time.
        var orderedChunks = chunks.OrderBy(c => c.Start).ToList();
        var merged = new List<TranscribedWord>(orderedChunks.Sum(c => c.Words.Count));
        for (int c = 0; c < orderedChunks.Count; c++)
        {
            var chunk = orderedChunks[c];
            double chunkStart = chunk.Start;
            double chunkEnd = chunkStart + _chunkLenSeconds;
            // Copies each word as audio-only, with no transcript offsets and with its phones
            // copied into new objects. Its times are then shifted by the window start into file
            // time.
            var localWords = chunk.Words
                .Select(w => new TranscribedWord(matchLevel: TranscriptionMatchLevel.FoundInAudioOnly,
                        transcriptStartOffset: null,
                        transcriptEndOffset: null,
                        transcriptText: w.TranscriptText,
                        decodedText: w.DecodedText,
                        phones: w.Phones?.Select(p => new TranscribedPhone { Phone = p.Phone, Duration = p.Duration }).ToList(),
                        transcriptTimeRange: w.TranscriptTimeRange,
                        confidenceScore: w.ConfidenceScore)
                            .Shift(TimeSpan.FromSeconds(chunkStart)))
                .ToList();
            // With the default 2 s overlap the margin is 0.5 s, and it never exceeds 0.5 s. For
            // the window from 18 to 38 s, leading words ending at or before 18.5 s and trailing
            // words beginning at or after 37.5 s are dropped, because a neighbouring window also
            // covers that audio.
            double boundaryMargin = Math.Min(0.25 * _overlapSeconds, 0.5);
            if (c != 0)
            {
                // Every window except the first drops leading words until one ends after
                // chunkStart plus the margin; that word is kept. A word with no time range is
                // also dropped, and at least one word is always left.
                while (localWords.Count > 1)
                {
                    double? s = localWords[0].TranscriptTimeRange?.End.TotalSeconds;
                    if (s is not null && s.Value > chunkStart + boundaryMargin) break;
                    localWords.RemoveAt(0);
                }
            }
            if (c != (orderedChunks.Count - 1))
            {
                // Every window except the last drops trailing words. Each word is removed and put
                // back only if it begins before chunkEnd minus the margin, which ends the loop.
                // Words with no time range are dropped, and at least one word is always left.
                while (localWords.Count > 1)
                {
                    var last = localWords[^1];
                    localWords.RemoveAt(localWords.Count - 1);
                    double? s = last.TranscriptTimeRange?.Begin.TotalSeconds;
                    if (s is not null && s.Value < chunkEnd - boundaryMargin)
                    {
                        localWords.Add(last);
                        break;
                    }
                }
            }
            merged.AddRange(localWords);
        }
        // Words without a time range sort first. After trimming, words kept by both neighbouring
        // windows within the margins end up next to each other for the duplicate pass.
        merged.Sort((a, b) =>
        {
            double a0 = a.TranscriptTimeRange?.Begin.TotalSeconds ?? double.NegativeInfinity;
            double b0 = b.TranscriptTimeRange?.Begin.TotalSeconds ?? double.NegativeInfinity;
            return a0.CompareTo(b0);
        });

        // A sentinel with no time range is appended so the loop below can compare every real word
        // with a successor. The loop stops before the sentinel, so it never reaches the output.
        merged.Add(new TranscribedWord(matchLevel: TranscriptionMatchLevel.FoundInTranscriptAndAudio,
                    transcriptStartOffset: null,
                    transcriptEndOffset: null,
                    transcriptText: "__dummy__",
                    decodedText: null,
                    phones: null,
                    transcriptTimeRange: null,
                    confidenceScore: null));
        var filteredMerged = new List<TranscribedWord>(merged.Count);
        for (int i = 0; i < merged.Count - 1; i++)
        {
            // A word is kept only if it does not Correspond to the next one, so in a run of
            // corresponding words just the last one survives.
            if (!merged[i].Corresponds(merged[i + 1]))
            {
                filteredMerged.Add(merged[i]);
            }
        }

        status.PercentComplete = 1f;
        _gentleLogger?.AppendLine($"[decoder/aligner] transcriber - transcribed {filteredMerged.Count} words.");
        return (filteredMerged, duration);
    }

    private sealed class ChunkResult
    {
        public double Start { get; init; }
        public List<TranscribedWord> Words { get; init; } = [];
    }

    /// <summary>
    /// Decodes one window on the worker using its own WavReader, so parallel calls never share a
    /// file position. The window starts at chunkIndex times step, and reads past the end of the
    /// data come back shorter or empty.
    /// </summary>
    private static ChunkResult TranscribeChunk(string wavPath, int chunkIndex, double step, double chunkLenSeconds, KaldiWorker worker)
    {
        using var wav = new WavReader(wavPath);
        List<TranscribedWord>? words = null;
        double start = chunkIndex * step;
        int startFrame = (int)Math.Round(start * wav.SampleRate);
        int lenFrames = (int)Math.Round(chunkLenSeconds * wav.SampleRate);
        var pcm = wav.ReadFrames(startFrame, lenFrames);
        // 4000 bytes are 2000 frames of the 16-bit mono audio that Transcribe requires. A shorter
        // window yields an empty word list rather than a failure.
        if (pcm.Length >= 4000) // under 0.25 seconds skip
        {
            // Exceptions raised while the worker reports HasError become a KaldiException carrying
            // its Error; others pass through unchanged.
            try
            {
                if (!worker.PushChunk(pcm)) words = new();
                else words = worker.GetFinal();
            }
            catch (Exception) when (worker.HasError)
            {
                throw new KaldiException(worker.Error);
            }
        }
        return new ChunkResult { Start = start, Words = words ?? new() };
    }

    /// <summary>
    /// Reads only the fmt and data chunk headers, then serves frame reads from the still-open file.
    /// Dispose it to release the file.
    /// </summary>
    private sealed class WavReader : IDisposable
    {
        private readonly FileStream _fs;
        private readonly long _dataOffset;
        private readonly int _dataLengthBytes;
        public int SampleRate { get; }
        public int BitsPerSample { get; }
        public short Channels { get; }
        public bool IsPcm16Mono => Channels == 1 && BitsPerSample == 16;
        /// <summary>
        /// For example, 320000 bytes of 16-bit mono at 16000 Hz is 160000 samples, or 10 seconds.
        /// </summary>
        public double DurationSeconds => (_dataLengthBytes / (BitsPerSample / 8.0)) / Channels / SampleRate;

        public WavReader(string path)
        {
            _fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var br = new BinaryReader(_fs, System.Text.Encoding.ASCII, leaveOpen: true);

            if (new string(br.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a RIFF file.");
            br.ReadInt32(); // file size
            if (new string(br.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a WAVE file.");

            int audioFormat = -1;
            bool fmtFound = false, dataFound = false;
            long dataOffset = 0;
            int dataLength = 0;

            // Each chunk body is skipped by its declared size, and the walk ends once both fmt and
            // data are found. A file lacking either chunk, or not in format 1 PCM, is rejected
            // below.
            while (_fs.Position < _fs.Length)
            {
                string id = new string(br.ReadChars(4));
                int size = br.ReadInt32();
                long next = _fs.Position + size;

                if (id == "fmt ")
                {
                    fmtFound = true;
                    audioFormat = br.ReadInt16();
                    Channels = br.ReadInt16();
                    SampleRate = br.ReadInt32();
                    br.ReadInt32(); // byteRate
                    br.ReadInt16(); // blockAlign
                    BitsPerSample = br.ReadInt16();
                    _fs.Position = next;
                }
                else if (id == "data")
                {
                    dataFound = true;
                    dataOffset = _fs.Position;
                    dataLength = size;
                    _fs.Position = next;
                }
                else
                {
                    _fs.Position = next; // skip other chunks
                }
                if (fmtFound && dataFound) break;
            }

            if (!fmtFound || !dataFound) throw new InvalidDataException("WAV missing fmt or data chunk.");
            if (audioFormat != 1) throw new InvalidDataException("WAV must be PCM.");

            _dataOffset = dataOffset;
            _dataLengthBytes = dataLength;
        }

        /// <summary>
        /// Clamps the request to the data chunk. A negative start becomes 0, a start past the end
        /// gives an empty array, and the count is cut to the remaining whole frames. For example,
        /// with 1000 frames of 16-bit mono, 300 frames from frame 900 returns 100 frames, or 200
        /// bytes. A short read shrinks the buffer.
        /// </summary>
        public byte[] ReadFrames(int startFrame, int frameCount)
        {
            if (startFrame < 0) startFrame = 0;
            int bytesPerFrame = (BitsPerSample / 8) * Channels;
            long startByte = _dataOffset + (long)startFrame * bytesPerFrame;
            if (startByte >= _dataOffset + _dataLengthBytes) return Array.Empty<byte>();
            long availableBytes = _dataLengthBytes - (startByte - _dataOffset);
            long availableFrames = availableBytes / bytesPerFrame;
            int framesToRead = (int)Math.Max(0, Math.Min(frameCount, availableFrames));
            int bytesToRead = framesToRead * bytesPerFrame;
            var buffer = new byte[bytesToRead];
            _fs.Position = startByte;
            int read = _fs.Read(buffer, 0, bytesToRead);
            if (read < bytesToRead) Array.Resize(ref buffer, read);
            return buffer;
        }

        public void Dispose() => _fs.Dispose();
    }
}
