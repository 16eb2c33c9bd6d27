/*
 * Defines the LogLevel scale and a logger that collects LogMessage entries, counts messages,
 * warnings and errors, rolls its files and signals count changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using OblaRo.Models;

namespace OblaRo.Services
{
    /// <summary>
    /// The values skip numbers, so casting a plain integer such as 1, 2 or 6 gives no named level.
    /// </summary>
    public enum LogLevel
    {
        None = 0,
        Information = 3,
        Warning = 4,
        Error = 5,
        Critical = 7
    }

    public interface ILogger : IObservableObject
    {
        event EventHandler MessageCountChanged;

        void RollLogFiles();

        void Clear();

        bool IsEnabled(LogLevel? level, LogAspect? feature = null);

        Task Message(LogMessage message, bool suppressDialog = false);

        IReadOnlyList<LogMessage> GetMessages();

        int MessageCount { get; }

        int WarningCount { get; }

        int ErrorCount { get; }

        bool HasErrors { get; }

        bool HasWarnings { get; }
    }
}
