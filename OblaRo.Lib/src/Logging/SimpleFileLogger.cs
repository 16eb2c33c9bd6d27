/*
 * Appends each message as a time-stamped line to a file, after echoing it to debug output.
 */
using System.IO;

namespace OblaRo.Logging;

public class SimpleFileLogger : ILineSink, IHasPath
{
    public SimpleFileLogger(string path)
    {
        Path = path;
    }

    public void AppendLine(string message)
    {
        Log.DebugOut($"[aligner] {message}");
        string time = DateTime.Now.ToString("HH:mm:ss.fff");
        message = $"[{time}] {message}{Str.Nl}";

        // Serializes appends from threads that share this instance.
        lock (this)
        {
            File.AppendAllText(Path, message);
        }
    }

    public string Path { get; }
}
