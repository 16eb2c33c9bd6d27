using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.Services;

/// <summary>
/// The application's log manager: keeps the messages of the session for the log view, counts
/// warnings and errors, writes each message as a line to the log file (<see cref="IO.IAppPaths.Log"/>)
/// and shows errors to the user in the error dialog. What is logged follows the diagnostic settings.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ILogger))]
public class Logger : ServiceBase, ILogger
{
    private readonly Lazy<INavigationService> _navigationService;
    private readonly List<LogMessage> _messages = new();
    private readonly object _fileLock = new();
    private int _messageCount;
    private int _warningCount;
    private int _errorCount;

    public event EventHandler? MessageCountChanged;

    public Logger(Lazy<INavigationService> navigationService, Lazy<IOblaRoContext> oblaRoContext)
        : base(oblaRoContext)
    {
        _navigationService = navigationService;
    }

    protected DiagnosticSettings Settings => OblaRoContext.AppSettings.Diagnostics;

    /// <summary>
    /// A level is enabled from the settings' minimum level up; with the minimum at None nothing
    /// is. A null level asks whether any level is logged. The settings hold no choice of
    /// aspects, so every aspect (and a null one) is logged.
    /// </summary>
    public bool IsEnabled(LogLevel? level, LogAspect? feature = null)
    {
        var minimum = Settings.LogLevel;

        if (minimum == LogLevel.None)
            return false;

        return level == null || level.Value >= minimum;
    }

    public async Task Message(LogMessage message, bool suppressDialog = false)
    {
        using (TimedLocker.Lock(SyncLock))
        {
            _messages.Add(message);

            if (message.Level == LogLevel.Warning)
                _warningCount++;
            else if (message.Level >= LogLevel.Error)
                _errorCount++;
        }

        RefreshCounts();
        WriteToFile(message);

        // Errors are shown to the user unless the caller suppressed the dialog, or the settings
        // suppress errors while presenting.
        if (suppressDialog || message.Level < LogLevel.Error)
            return;

        var navigationService = _navigationService.Value;
        if (OblaRoContext.AppSettings.Presentation.SuppressErrorsWhenPresenting && navigationService.Presentation.IsPresenting)
            return;

        await navigationService.ShowErrorDialog(message.Message, null, message.Details);
    }

    public IReadOnlyList<LogMessage> GetMessages()
    {
        using (TimedLocker.Lock(SyncLock))
        {
            return _messages.ToArray();
        }
    }

    /// <summary>
    /// Clears the session's messages and counts; the log file keeps them.
    /// </summary>
    public void Clear()
    {
        using (TimedLocker.Lock(SyncLock))
        {
            _messages.Clear();
            _warningCount = 0;
            _errorCount = 0;
        }

        RefreshCounts();
    }

    /// <summary>
    /// Starts a new log file: the current file becomes "name.1.ext", older ones move up a number,
    /// and only as many files as <see cref="DiagnosticSettings.LogFileMaxCount"/> allows (the
    /// current one included) are kept.
    /// </summary>
    public void RollLogFiles()
    {
        lock (_fileLock)
        {
            RollLogFiles(OblaRoContext.Paths.Log);
        }
    }

    public int MessageCount
    {
        get => _messageCount;
        private set => Notifier.SetProperty(ref _messageCount, value);
    }

    public int WarningCount => _warningCount;

    public int ErrorCount => _errorCount;

    public bool HasErrors => ErrorCount > 0;

    public bool HasWarnings => WarningCount > 0;

    private void RefreshCounts()
    {
        int count;
        using (TimedLocker.Lock(SyncLock))
        {
            count = _messages.Count;
        }

        using (BeginNotifySuspensionScope())
        {
            MessageCount = count;
            OnPropertyChanged(nameof(WarningCount));
            OnPropertyChanged(nameof(ErrorCount));
            OnPropertyChanged(nameof(HasWarnings));
            OnPropertyChanged(nameof(HasErrors));
        }

        Notifier.RaiseEvent(MessageCountChanged);
    }

    /// <summary>
    /// Appends the message to the log file, rolling the files first once the current one has
    /// reached <see cref="DiagnosticSettings.LogFileMaxSizeEach"/>. A file that can't be written
    /// goes to the debug output: logging the failure would write to the same file again.
    /// </summary>
    private void WriteToFile(LogMessage message)
    {
        try
        {
            lock (_fileLock)
            {
                var path = OblaRoContext.Paths.Log;
                var file = new FileInfo(path);

                if (file.Exists && file.Length >= Settings.LogFileMaxSizeEach.Bytes)
                    RollLogFiles(path);
                else if (!file.Exists)
                    Directory.CreateDirectory(file.DirectoryName!);

                File.AppendAllText(path, message.ToString(true) + Str.Nl);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.DebugOut("Failed to write the log file: " + ex.Message, message.ToString());
        }
    }

    private void RollLogFiles(string path)
    {
        var folder = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        var keep = Math.Max(Settings.LogFileMaxCount - 1, 0);

        Directory.CreateDirectory(folder);

        string Numbered(int number) => Path.Combine(folder, $"{name}.{number}{extension}");

        // Files past the number kept, after the move below, go.
        foreach (var old in Directory.GetFiles(folder, $"{name}.*{extension}"))
        {
            var number = Path.GetFileNameWithoutExtension(old).Substring(name.Length + 1);
            if (int.TryParse(number, out var n) && n >= keep)
                File.Delete(old);
        }

        for (var n = keep - 1; n >= 1; n--)
        {
            if (File.Exists(Numbered(n)))
                File.Move(Numbered(n), Numbered(n + 1));
        }

        if (!File.Exists(path))
            return;

        if (keep > 0)
            File.Move(path, Numbered(1));
        else
            File.Delete(path);
    }
}
