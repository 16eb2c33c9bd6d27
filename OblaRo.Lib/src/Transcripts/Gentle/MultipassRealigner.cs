/*
 * Re-decodes runs of transcript words that the first alignment could not place in the audio.
 * PrepareMultipass groups each run lying between two successfully aligned anchor words into a
 * chunk. Realign then decodes every chunk in parallel, each on a worker borrowed from the shared
 * Kaldi queue, using a bigram language model built from just that chunk's text. Failed chunks are
 * retried at lower parallelism, and the results are spliced into a copy of the original alignment
 * in order of chunk start time.
 */
using System.Collections.Concurrent;

namespace OblaRo.Transcripts.Gentle;

public sealed class MultipassRealigner
{
    private readonly ILineSink? _gentleLogger;
    private readonly ILineSink? _kaldiLogger;
    private readonly IGentleResources _resources;
    private readonly int _nthreads;
    private readonly IKaldiWorkerQueue _kaldiQueue;

    public MultipassRealigner(IKaldiWorkerQueue kaldiQueue, IGentleResources resources, ILineSink? gentleLogger, ILineSink? kaldiLogger)
    {
        _kaldiQueue = kaldiQueue;
        _resources = resources;
        // Parallelism is read once from the queue's Count here, which allows one worker per
        // thread.
        _nthreads = kaldiQueue.Count;
        _gentleLogger = gentleLogger;
        _kaldiLogger = kaldiLogger;
    }
    
    /// <summary>
    /// A run of consecutive unplaced words, with the aligned word before it (Start) and after it
    /// (End). Either anchor is null when the run touches the beginning or the end of the alignment.
    /// </summary>
    public sealed class RealignChunk
    {
        public TranscribedWord? Start { get; init; }
        public TranscribedWord? End { get; init; }
        public List<TranscribedWord> Words { get; init; } = [];
    }

    public List<TranscribedWord> Realign(string wavPath, List<TranscribedWord> alignment, Metasentence ms, string tempFolderPath, OblaRo.Threading.IExecutionStatus status)
    {
        var chunks = PrepareMultipass(alignment);
        var realignments = new ConcurrentBag<RealignResult>();
        int maxParallel = _nthreads;
        // Keeps the progress ratio from dividing by zero when there are no chunks.
        int total = Math.Max(1, chunks.Count);
        var failedChunks = new ConcurrentBag<RealignChunk>();
        var errors = new ConcurrentBag<Exception>();
        _gentleLogger?.AppendLine($"[decoder/aligner] multipass - realign {chunks.Count} chunks with {maxParallel} threads.");
        Parallel.ForEach(chunks, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, maxParallel),
            CancellationToken = status.CancellationToken }, (chunk) =>
        {
            // A worker that succeeds goes back with Put. After any exception it is stopped and
            // disposed, with its own errors ignored, and PutNew is called in its place.
            var worker = _kaldiQueue.Get();
            try
            {
                var chunkRealignment = Realign(chunk, ms, wavPath, tempFolderPath, worker, _kaldiLogger, _resources);
                // A null result means the chunk was skipped because it was too short, too long or
                // had no text offsets. It is not a failure, is not retried, and its words stay as
                // they were.
                if (chunkRealignment is not null)
                {
                    realignments.Add(chunkRealignment);
                }
                _kaldiQueue.Put(worker);
                status.PercentComplete = Math.Min(1f, (float)realignments.Count / total);
            }
            catch (Exception e)
            {
                try { worker.Stop(); worker.Dispose(); } catch (Exception) { }
                _kaldiQueue.PutNew();
                failedChunks.Add(chunk);
                errors.Add(e);
            }
        });

        // RETRY: single chances add more risk of whole process failing, so attempt at lower CPU load
        if (!failedChunks.IsEmpty)
        {
            // Each round halves parallelism and retries only the previous round's failures, so
            // starting from 8 threads the rounds run at 4, 2 and 1. Starting at 1 there is no
            // retry at all. Errors are reset each round, so the thrown exception carries only the
            // last round's causes.
            while (!failedChunks.IsEmpty && maxParallel > 1)
            {
                maxParallel = Math.Max(1, maxParallel / 2);
                var failedBatch = failedChunks.ToList();
                failedChunks = new ConcurrentBag<RealignChunk>();
                errors = new ConcurrentBag<Exception>();

                _gentleLogger?.AppendLine($"[decoder/aligner] multipass - retry {failedBatch.Count} chunks with {maxParallel} threads.");

                Parallel.ForEach(failedBatch, new ParallelOptions { MaxDegreeOfParallelism = maxParallel,
                    CancellationToken = status.CancellationToken }, (chunk) =>
                {
                    var worker = _kaldiQueue.Get();
                    try
                    {
                        var chunkRealignment = Realign(chunk, ms, wavPath, tempFolderPath, worker, _kaldiLogger, _resources);
                        if (chunkRealignment is not null) realignments.Add(chunkRealignment);
                        _kaldiQueue.Put(worker);
                        status.PercentComplete = Math.Min(1f, (float)realignments.Count / total);
                    }
                    catch (Exception e)
                    {
                        try { worker.Stop(); worker.Dispose(); } catch (Exception) { }
                        _kaldiQueue.PutNew();
                        failedChunks.Add(chunk);
                        errors.Add(e);
                    }
                });
            }

            if (!failedChunks.IsEmpty)
            {
                throw new AggregateException($"Kaldi multipass realign failed on {failedChunks.Count} chunks after retries.", errors);
            }
        }

        // Realigned words replace the span from the chunk's first word to its last. For example,
        // with [A, B, C, D, E] and a chunk of [B, C], si is 1 and ei is 3, giving A, then the
        // realigned words, then D and E. A span that IndexOf cannot find is left unchanged.
        var outputAlignment = alignment.ToList();
        
        foreach (var realignment in realignments.OrderBy(r => r.ChunkStartTimeKey()))
        {
            int si = outputAlignment.IndexOf(realignment.Chunk.Words[0]);
            int ei = outputAlignment.IndexOf(realignment.Chunk.Words[^1]) + 1;
            if (si >= 0 && ei > si)
            {
                outputAlignment = [.. outputAlignment.Take(si).Concat(realignment.Words).Concat(outputAlignment.Skip(ei))];
            }
        }

        status.PercentComplete = 1f;

        _gentleLogger?.AppendLine($"[decoder/aligner] multipass - realigned {outputAlignment.Count} words.");
        return outputAlignment;
    }

    private sealed class RealignResult
    {
        public RealignChunk Chunk { get; init; } = new();
        public List<TranscribedWord> Words { get; init; } = [];
        /// <summary>
        /// The splice order is the Start anchor's end time, or else just before the End anchor's
        /// begin time, or else 0.0, so a chunk at the very beginning sorts first.
        /// </summary>
        public double ChunkStartTimeKey()
        {
            double start = Chunk.Start?.TranscriptTimeRange?.End.TotalSeconds ?? double.NaN;
            if (!double.IsNaN(start)) return start;
            double end = Chunk.End?.TranscriptTimeRange?.Begin.TotalSeconds ?? double.NaN;
            return double.IsNaN(end) ? 0.0 : (end - 1e-6);
        }
    }

    /// <summary>
    /// Decodes one chunk on the given worker, or returns null when it cannot be attempted. The
    /// audio window lies between the anchors. The text is the raw sentence slice from the first
    /// word's StartOffset to the last word's EndOffset, clamped to the sentence length. That text
    /// becomes a temporary language model file, which the finally block deletes whatever the
    /// outcome.
    /// </summary>
    private static RealignResult? Realign(
        RealignChunk chunk,
        Metasentence ms,
        string wavPath,
        string tempFolderPath,
        KaldiWorker worker,
        ILineSink? kaldiLogger,
        IGentleResources resources)
    {
        using var wav = new WavReader(wavPath);
        double chunkStart = chunk.Start?.TranscriptTimeRange?.End.TotalSeconds ?? 0.0;
        // The span runs from the end time of the preceding anchor to the begin time of the
        // following anchor. A missing anchor defaults to the start or end of the file.
        double chunkEnd = chunk.End?.TranscriptTimeRange?.Begin.TotalSeconds ?? wav.DurationSeconds;
        double chunkDurationS = chunkEnd - chunkStart;
        if (chunkDurationS < 0.75 || chunkDurationS > 60) return null; // decoding a tiny or huge chunk is not feasible
        string? tempLmPath = null;
        try
        {
            int? start = chunk.Words[0].StartOffset;
            int? end = chunk.Words[^1].EndOffset;
            if (!start.HasValue || !end.HasValue)
            {
                return null;
            }
            int len = end.Value - start.Value;
            if (len <= 0)
            {
                return null;
            }
            string raw = ms.RawSentence;
            if (start.Value + len > raw.Length)
            {
                len = Math.Max(0, raw.Length - start.Value);
            }
            string sentenceChunk = raw.Substring(start.Value, len);
            var chunkMs = new Metasentence(sentenceChunk, resources.Lexicon);
            var seq = chunkMs.GetKaldiSequence();
            tempLmPath = LanguageModel.MakeBigramLanguageModel(seq, resources, tempFolderPath, false, false, null);
            // Seconds become frame indexes via the sample rate. For example, a 3 s chunk starting
            // at 12.5 s at 16000 Hz reads 48000 frames from frame 200000.
            int startFrame = (int)Math.Round(chunkStart * wav.SampleRate);
            int lenFrames = (int)Math.Round(chunkDurationS * wav.SampleRate);
            var pcm = wav.ReadFrames(startFrame, lenFrames);
            // Only exceptions raised while the worker reports HasError are rethrown as a
            // KaldiException carrying its Error; others pass through unchanged. Either way the
            // caller counts the chunk as failed.
            try
            {
                // The worker's graph is rebuilt from this chunk's model before decoding. A failed
                // PushChunk yields no decoded words, and DiffAlign then aligns that empty result
                // against the chunk text.
                worker.HclgReset(tempLmPath);
                var decodedChunk = worker.PushChunk(pcm) ? worker.GetFinal() : [];
                var aligned = DiffAlign.Align(decodedChunk, chunkMs);
                foreach (var tw in aligned)
                {
                    // Decoded times are relative to the window, and text offsets are relative to
                    // the slice. Each word is therefore shifted by chunkStart and start so it fits
                    // the whole file and sentence.
                    tw.Shift(TimeSpan.FromSeconds(chunkStart), start);
                }
                return new RealignResult { Chunk = chunk, Words = aligned };
            }
            catch (Exception) when (worker.HasError)
            {
                throw new KaldiException(worker.Error);
            }
        }
        finally
        {
            try
            {
                if (tempLmPath is not null && File.Exists(tempLmPath))
                {
                    File.Delete(tempLmPath);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// A minimal RIFF/WAVE reader that keeps the file open for random-access reads of the PCM data
    /// chunk. It must be disposed to release the file.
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
            br.ReadInt32();
            if (new string(br.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a WAVE file.");
            int audioFormat = -1; bool fmtFound = false, dataFound = false; long dataOffset = 0; int dataLength = 0;
            // Walks the chunk headers, skipping each body by its declared size, and stops as soon
            // as both fmt and data have been seen.
            while (_fs.Position < _fs.Length)
            {
                string id = new(br.ReadChars(4));
                int size = br.ReadInt32();
                long next = _fs.Position + size;
                if (id == "fmt ")
                {
                    fmtFound = true;
                    audioFormat = br.ReadInt16();
                    Channels = br.ReadInt16();
                    SampleRate = br.ReadInt32();
                    br.ReadInt32();
                    br.ReadInt16();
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
                    _fs.Position = next;
                }
                if (fmtFound && dataFound) break;
            }
            if (!fmtFound || !dataFound) throw new InvalidDataException("WAV missing fmt or data chunk.");
            // Only format tag 1, uncompressed PCM, is accepted.
            if (audioFormat != 1) throw new InvalidDataException("WAV must be PCM.");
            _dataOffset = dataOffset;
            _dataLengthBytes = dataLength;
        }

        /// <summary>
        /// Clamps the request to the data chunk. A negative start becomes 0, a start past the end
        /// returns an empty array, and the count is cut to the whole frames that remain. For
        /// example, with 1000 frames of 16-bit mono, asking for 300 frames from frame 900 returns
        /// 100 frames, or 200 bytes. A short read shrinks the buffer.
        /// </summary>
        public byte[] ReadFrames(int startFrame, int frameCount)
        {
            if (startFrame < 0) startFrame = 0;
            int bytesPerFrame = (BitsPerSample / 8) * Channels;
            long startByte = _dataOffset + (long)startFrame * bytesPerFrame;
            if (startByte >= _dataOffset + _dataLengthBytes) return [];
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

    /// <summary>
    /// Scans the alignment once, collecting unplaced words until the next successfully aligned word
    /// closes them into a chunk. Words that are neither unplaced nor successful are skipped and
    /// never act as anchors. For S1, N1, N2, S2, N3 the chunks are (S1, S2, [N1, N2]) and (S2,
    /// null, [N3]). Unplaced words before any success get a null Start.
    /// </summary>
    private static List<RealignChunk> PrepareMultipass(IReadOnlyList<TranscribedWord> alignment)
    {
        var output = new List<RealignChunk>();
        TranscribedWord? previous = null;
        var notFound = new List<TranscribedWord>();
        for (int i = 0; i < alignment.Count; i++)
        {
            var current = alignment[i];
            if (current.NotFoundInAudio)
            {
                notFound.Add(current);
            }
            else if (current.Success)
            {
                if (notFound.Count > 0)
                {
                    output.Add(new RealignChunk { Start = previous, End = current, Words = [.. notFound] });
                    notFound.Clear();
                }
                previous = current;
            }
        }
        // Trailing unplaced words form a chunk that runs to the end of the audio.
        if (notFound.Count > 0)
            output.Add(new RealignChunk { Start = previous, End = null, Words = [.. notFound] });
        return output;
    }
}
