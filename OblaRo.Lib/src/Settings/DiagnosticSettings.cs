/*
 * Holds logging preferences: the minimum log level, the maximum size of each log file, the maximum
 * number of files, and the levels offered in the log view. SetDefaults sets 10 files of 1 megabyte
 * each at Information level. CopyTo and IsEquivalent cover only the three scalar values, so
 * LogViewLevels is neither copied nor compared.
 */
using Humanizer;
using Humanizer.Bytes;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Services;

namespace OblaRo.Settings
{
    public class DiagnosticSettings : Settings<DiagnosticSettings>
    {
        /// <summary>
        /// Initialized to Information so the level has a value before SetDefaults runs; the size
        /// and count fields start at zero.
        /// </summary>
        LogLevel _logLevel = LogLevel.Information;
        ByteSize _logFileMaxSizeEach;
        int _logFileMaxCount;

        public ObservableList<LogLevel> LogViewLevels { get; } = new();

        public LogLevel LogLevel
        {
            get => _logLevel;
            set => Notifier.SetProperty(ref _logLevel, value);
        }

        public ByteSize LogFileMaxSizeEach
        {
            get => _logFileMaxSizeEach;
            set => Notifier.SetProperty(ref _logFileMaxSizeEach, value);
        }

        public int LogFileMaxCount
        {
            get => _logFileMaxCount;
            set => Notifier.SetProperty(ref _logFileMaxCount, value);
        }

        public override void SetDefaults()
        {
            LogLevel = LogLevel.Information;
            LogFileMaxCount = 10;
            // Humanizer's Megabytes extension turns the int 1 into a ByteSize of one megabyte.
            LogFileMaxSizeEach = 1.Megabytes();

            LogViewLevels.SetItems(ReadOnlyArray.Create(LogLevel.Error, LogLevel.Warning, LogLevel.Information));
        }

        public override void CopyTo(DiagnosticSettings destination, bool deepCopy = false)
        {
            destination.LogLevel = LogLevel;
            destination.LogFileMaxSizeEach = LogFileMaxSizeEach;
            destination.LogFileMaxCount = LogFileMaxCount;
        }

        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (other is not DiagnosticSettings o)
                return false;

            // Every value is compared exactly, since the tolerance argument is not used.
            if (o.LogLevel != LogLevel)
                return false;

            if (o.LogFileMaxSizeEach != LogFileMaxSizeEach)
                return false;

            if (o.LogFileMaxCount != LogFileMaxCount)
                return false;

            return true;
        }
    }
}
