/*
 * Drives one long-running external aligner process over a line-based stdin/stdout protocol.
 * Commands are newline-terminated text; audio goes as a sample-count line followed by raw 16-bit
 * little-endian bytes; results come back as 'word' and 'phone' lines ending with 'done'. The
 * constructor starts the process, PushChunk feeds audio, GetFinal collects the words and then
 * sends reset, and Stop or Dispose ends the process. Stderr is read through a background event and
 * logged, and a line starting with 'FATAL:' is kept in Error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Transcripts.Gentle;

public sealed class KaldiWorker : IDisposable
{
    public string ExecutablePath { get; }

    /// <summary>
    /// Separator between the fields of a result line, e.g. 'word: hi / start: 0.30 / dur: 1.05'.
    /// </summary>
    private static readonly string[] ResponseDelimiter = [" / "];

    private readonly Process _proc;
    private readonly StreamWriter _stdin;
    private readonly StreamReader _stdout;
    /// <summary>
    /// Set once by Stop or StopAsync; it makes both idempotent and makes IsRunning false even while
    /// the process lingers.
    /// </summary>
    private bool _finished;
    private int _exitCode;
    /// <summary>
    /// Written from the stderr event thread; it holds the last 'FATAL:' line seen and stays null
    /// until then.
    /// </summary>
    private string _error;

    private ILineSink _kaldiLogger;

    public bool IsRunning => !_finished && !_proc.HasExited;

    public bool HasError => _error != null;

    public string Error => _error;

    public int ExitCode => _exitCode;

    public KaldiWorker(string nnetDir, string hclgPath, string exePath, ILineSink kaldiLogger)
    {
        ExecutablePath = exePath;

        // quoted arguments: <nnet-dir> <hclg-path>
        StringBuilder args = new StringBuilder();
        // The graph path is passed only together with the model folder; with an empty nnetDir the
        // process starts with no arguments.
        if (!string.IsNullOrEmpty(nnetDir))
        {
            args.Append('"').Append(nnetDir).Append('"');
            if (!string.IsNullOrEmpty(hclgPath))
            {
                args.Append(' ');
                args.Append('"').Append(hclgPath).Append('"');
            }
        }

        // A given graph path must already exist before the process is started.
        if (!string.IsNullOrEmpty(hclgPath))
        {
            if (!File.Exists(hclgPath))
            {
                Guard.ThrowUnexpected();
            }
        }

        // Build Worker Instance
        ProcessStartInfo psi = new ProcessStartInfo
        {
            FileName = ExecutablePath,
            Arguments = args.ToString(),
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(exePath),
            StandardOutputEncoding = System.Text.Encoding.UTF8,
        };

        _kaldiLogger = kaldiLogger;
        _proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
        if (!_proc.Start())
        {
            throw new InvalidOperationException("Failed to start Kaldi process.");
        }

        _proc.Exited += _proc_Exited;
        _proc.ErrorDataReceived += _proc_ErrorDataReceived;
        _proc.BeginErrorReadLine();

        // A BOM-less UTF-8 writer with AutoFlush over the raw stdin stream, so command text
        // carries no byte-order mark. leaveOpen keeps the underlying stream usable for the binary
        // audio writes in PushChunk.
        _stdin = new StreamWriter(_proc.StandardInput.BaseStream, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
        _stdout = _proc.StandardOutput;
    }

    private void _proc_Exited(object sender, EventArgs e)
    {
        _exitCode = _proc.ExitCode;
    }

    private void _proc_ErrorDataReceived(object sender, DataReceivedEventArgs e)
    {
        string text = e.Data;
        if (text == null || text.Length <= 0)
        {
            return;
        }

        if (text.StartsWith("FATAL:"))
        {
            _error = text;
        }

        // Every non-empty stderr line is logged with the process id, whether FATAL or not.
        _kaldiLogger?.AppendLine($"[kaldi stderr] ({_proc.Id}): {e.Data}");
    }

    private void Cmd(string command)
    {
        _stdin.Write(command);
        _stdin.Write('\n');
        _stdin.Flush();
    }

    /// <summary>
    /// Sends 'push-chunk', then the sample count, then the bytes, and blocks for one reply line; it
    /// returns true only for a reply of exactly 'ok' after trimming. For a 3200-byte buffer the
    /// count line is 1600.
    /// </summary>
    public bool PushChunk(ReadOnlySpan<byte> buffer)
    {
        Cmd("push-chunk");

        // Write sample count
        var sampleCount = buffer.Length / 2;
        Cmd(sampleCount.ToString(CultureInfo.InvariantCulture));

        // Write s16le payload 
        _proc.StandardInput.BaseStream.Write(buffer.ToArray(), 0, buffer.Length);
        _proc.StandardInput.BaseStream.Flush();

        // Read ok from worker
        string response = _stdout.ReadLine();
        return string.Equals(response?.Trim(), "ok", StringComparison.Ordinal);
    }

    public void HclgReset(string hclgPath)
    {
        Cmd("hclg-reset");
        Cmd(hclgPath);
    }

    /// <summary>
    /// Requests the final result, with scores when includeScore is set, and reads lines until one
    /// starts with 'done'. Lines starting with neither 'word' nor 'phone' are skipped.
    /// </summary>
    public List<TranscribedWord> GetFinal(bool includeScore = false)
    {
        string AfterColon(string s)
        {
            // 'start: 0.30' gives '0.30'; a field without ': ' is returned whole.
            int idx = s.IndexOf(": ", StringComparison.Ordinal);
            return (idx >= 0) ? s.Substring(idx + 2) : s;
        }

        double ParseDouble(string s) => double.Parse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);

        var results = new List<TranscribedWord>();

        string command = includeScore ? "get-final-scored" : "get-final";
        Cmd(command);

        for (; ; )
        {
            string line = _stdout.ReadLine() ?? throw new EndOfStreamException("Worker terminated unexpectedly while reading final output.");

            if (line.StartsWith("done", StringComparison.Ordinal))
            {
                break;
            }

            if (line.StartsWith("word", StringComparison.Ordinal))
            {
                // Responses from Kaldi will look like:
                // word: <text> / start: 0.30 / dur: 1.05 [/ score: 0.98]
                string[] p = line.Split(ResponseDelimiter, StringSplitOptions.None);

                // For 'start: 0.30 / dur: 1.05' the word spans 0.30 s to 1.35 s; the scored form
                // needs a fourth field.
                TimeSpan start = TimeSpan.FromSeconds(ParseDouble(AfterColon(p[1])));
                TimeSpan d = TimeSpan.FromSeconds(ParseDouble(AfterColon(p[2])));

                var word = new TranscribedWord
                {
                    TranscriptText = AfterColon(p[0]),
                    TranscriptTimeRange = new TimeRange(start, start + d),
                    ConfidenceScore = includeScore ? (float)ParseDouble(AfterColon(p[3])) : null
                };
                results.Add(word);
            }
            else if (line.StartsWith("phone", StringComparison.Ordinal))
            {
                // Phone lines attach to the most recent word, so a phone arriving before any word
                // is a protocol error.
                if (results.Count == 0)
                {
                    throw new InvalidDataException("Received phone before any word.");
                }
                string[] p = line.Split(ResponseDelimiter, StringSplitOptions.None);

                string phone = AfterColon(p[0]);
                double timing = ParseDouble(AfterColon(p[1]));

                results[^1].Phones.Add(new TranscribedPhone { Phone = phone, Duration = timing });
            }
        }

        // Leaves the worker ready for the next utterance without a separate call.
        Reset();

        return results;
    }

    public void Reset()
    {
        Cmd("reset");
    }

    /// <summary>
    /// Detaches the stderr handler, asks the worker to stop, closes both pipes, then gives the
    /// process 2 seconds before killing it. Each step swallows its own exceptions, and the process
    /// object is disposed in finally.
    /// </summary>
    public void Stop()
    {
        if (_finished)
        {
            return;
        }
        _finished = true;

        _proc.ErrorDataReceived -= _proc_ErrorDataReceived;
        try { Cmd("stop"); } catch { /* ignore */ }
        try { _stdin.Dispose(); } catch { /* ignore */ }
        try { _stdout.Dispose(); } catch { /* ignore */ }
        try
        {
            if (!_proc.HasExited)
            {
                if (!_proc.WaitForExit(2000)) _proc.Kill();
            }
        }
        catch { /* ignore */ }
        finally
        {
            try { _proc.Dispose(); } catch { /* ignore */ }
        }
    }

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer runs the same Stop when Dispose was never called.
    /// </summary>
    ~KaldiWorker()
    {
        Stop();
    }

    private async Task CmdAsync(string command, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        await _stdin.WriteLineAsync(command);
        await _stdin.FlushAsync();
    }

    /// <summary>
    /// Async counterpart of PushChunk. The token is checked before each command and passed to the
    /// payload write and flush, but not to the final reply read.
    /// </summary>
    public async Task<bool> PushChunkAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        await CmdAsync("push-chunk", ct);

        // Write sample count
        int bytes = buffer.Length / 2;
        await CmdAsync(bytes.ToString(CultureInfo.InvariantCulture), ct);

        // Write s16le payload 
        await _proc.StandardInput.BaseStream.WriteAsync(buffer.ToArray(), 0, buffer.Length, ct);
        await _proc.StandardInput.BaseStream.FlushAsync(ct);

        // Read ok from worker
        string response = await _stdout.ReadLineAsync();
        return string.Equals(response?.Trim(), "ok", StringComparison.Ordinal);
    }

    public Task ResetAsync(CancellationToken ct = default) => CmdAsync("reset", ct);

    public async Task StopAsync(CancellationToken ct = default)
    {
        if (_finished)
        {
            return;
        }
        _finished = true;

        try { await CmdAsync("stop", ct); } catch { /* ignore */ }
        try { await _stdin.FlushAsync(); } catch { /* ignore */ }
        try { _stdin.Dispose(); } catch { /* ignore */ }
        try { _stdout.Dispose(); } catch { /* ignore */ }

        try
        {
            if (!_proc.HasExited)
            {
                // poll WaitForExit without blocking
                await Task.Run(() => _proc.WaitForExit(2000), ct);
                if (!_proc.HasExited) _proc.Kill();
            }
        }
        catch { /* ignore */ }
        finally
        {
            try { _proc.Dispose(); } catch { /* ignore */ }
        }
    }
}
