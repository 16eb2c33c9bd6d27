/*
 * Checks the logger from several sides. A warning and an error sent through the static Log facade
 * are kept, counted, announced, written to the log file as tab-separated lines, and the error is
 * also shown in the error dialog. The settings' minimum level decides which levels are enabled.
 * Exception details lose the part of each path before the project folder. Rolling shifts the
 * numbered files up and trims them to the settings' count. The level and rolling tests use a
 * standalone logger built by NewLogger over a mocked context.
 */
using Autofac;
using Humanizer;
using Moq;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Tests.Jobs;
using Xunit;

namespace OblaRo.Tests.Logging;

/// <summary>
/// The log manager the program resolves for ILogger and the static Log facade sends every message to.
/// </summary>
[Collection(nameof(MvxContainer))]
public class LoggerTests
{
    [Fact]
    public async Task A_warning_logged_through_Log_is_kept_counted_announced_and_written_to_the_log_file()
    {
        await using var host = new CaseJobHost();
        var logFile = Path.Combine(host.Folder, "Logs", "OblaRo.log");
        // Paths is replaced so the log file lands under the host's folder, where the assertion
        // below reads it back.
        host.App.Setup(a => a.Paths).Returns(Mock.Of<IPaths>(p => p.Log == logFile));
        var logger = host.Container.Resolve<ILogger>();
        var announced = 0;
        // Counting events instead of expecting an exact number lets the test pass whether the
        // logger raises one or more per message; two messages need at least two.
        logger.MessageCountChanged += (_, _) => announced++;
        // From here the static facade forwards to this logger, so the Warning and Error calls
        // below reach it.
        Log.Initialize(logger);
        try
        {
            Log.Warning("The case folder is read-only.", LogAspect.IO_Filesystem);
            Log.Error("The database is locked.", LogAspect.IO_Database, "oc_dbase.sqlite");

            var messages = logger.GetMessages();
            Assert.Contains(messages, m => m is { Level: LogLevel.Warning, Message: "The case folder is read-only.", Aspect: LogAspect.IO_Filesystem });
            // The counter must agree with the messages actually kept, not merely be nonzero.
            Assert.Equal(messages.Count(m => m.Level == LogLevel.Warning), logger.WarningCount);
            Assert.True(logger.HasWarnings && logger.HasErrors);
            Assert.True(announced >= 2);
            var lines = File.ReadAllLines(logFile);
            // Lines are tab-separated, with the level standing in its own field.
            Assert.Contains(lines, l => l.Contains("\tWarning\t") && l.Contains("The case folder is read-only."));
            // The error is shown to the user in the error dialog.
            host.Navigation.Verify(n => n.ShowErrorDialog("The database is locked.", null, "oc_dbase.sqlite"));
        }
        finally
        {
            // Resetting the facade in finally, even when an assertion fails, keeps later tests in
            // the shared collection from logging into this test's logger.
            Log.Initialize(null!);
        }
    }

    /// <summary>
    /// Returns the settings so each test can change them after the logger is built; the logger
    /// reaches them only through the mocked context.
    /// </summary>
    private static (Logger Logger, DiagnosticSettings Settings) NewLogger(string logFile)
    {
        var settings = new DiagnosticSettings();
        settings.SetDefaults();
        var app = new Mock<IOblaRoContext> { DefaultValue = DefaultValue.Mock };
        app.Setup(a => a.AppSettings.Diagnostics).Returns(settings);
        app.Setup(a => a.Paths.Log).Returns(logFile);
        return (new Logger(new(() => Mock.Of<INavigationService>()), new(() => app.Object)), settings);
    }

    /// <summary>
    /// A level passes at or above the minimum: Information fails under Warning, while Warning and
    /// Critical pass. A null level passes unless the minimum is None, which disables every level.
    /// </summary>
    [Theory]
    [InlineData(LogLevel.Warning, LogLevel.Information, false)]
    [InlineData(LogLevel.Warning, LogLevel.Warning, true)]
    [InlineData(LogLevel.Warning, LogLevel.Critical, true)]
    [InlineData(LogLevel.Error, null, true)]
    [InlineData(LogLevel.None, LogLevel.Error, false)]
    [InlineData(LogLevel.None, null, false)]
    public void A_level_is_logged_from_the_settings_minimum_up(LogLevel minimum, LogLevel? level, bool enabled)
    {
        // The test only asks IsEnabled and writes nothing, so the log path does not matter.
        var (logger, settings) = NewLogger("unused.log");
        settings.LogLevel = minimum;

        Assert.Equal(enabled, logger.IsEnabled(level, LogAspect.Media));
    }

    [Fact]
    public void An_exceptions_details_keep_its_text_and_every_frame_with_paths_cut_back_to_the_project_folder()
    {
        // Only the part of each path before the project folder, C:\build here, is cut; the
        // exception line and the file and line numbers stay.
        var details = "System.IO.IOException: The case folder is read-only.\r\n"
            + "   at OblaRo.IO.Save() in C:\\build\\OblaRo\\IO\\Save.cs:line 12\r\n"
            + "   at OblaRo.Commands.Run() in C:\\build\\OblaRo\\Commands\\Run.cs:line 40";

        var message = new LogMessage("The case folder is read-only.", details, LogLevel.Error, LogAspect.IO_Filesystem);

        Assert.Equal("System.IO.IOException: The case folder is read-only.\r\n"
            + "   at OblaRo.IO.Save() in \\OblaRo\\IO\\Save.cs:line 12\r\n"
            + "   at OblaRo.Commands.Run() in \\OblaRo\\Commands\\Run.cs:line 40", message.Details);
    }

    [Fact]
    public async Task Rolling_starts_a_new_file_and_keeps_only_as_many_files_as_the_settings_allow()
    {
        var folder = Directory.CreateTempSubdirectory("oblaro-log").FullName;
        try
        {
            var log = Path.Combine(folder, "OblaRo.log");
            string Old(int n) => Path.Combine(folder, $"OblaRo.{n}.log");
            File.WriteAllText(log, "current");
            File.WriteAllText(Old(1), "one");
            File.WriteAllText(Old(2), "two");
            // The .5 file lies outside the numbered sequence the count allows, and rolling removes
            // it.
            File.WriteAllText(Old(5), "stale");
            var (logger, settings) = NewLogger(log);
            // The count includes the live file: three means the live file plus .1 and .2.
            settings.LogFileMaxCount = 3;

            // Each file moves up a number: the live file becomes .1 and .1 becomes .2, while .2
            // would become .3 and is dropped, as is .5. No live file remains until the next write.
            logger.RollLogFiles();

            Assert.Equal(new[] { "OblaRo.1.log", "OblaRo.2.log" }, Directory.GetFiles(folder).Select(f => Path.GetFileName(f)).Order());
            Assert.Equal(("current", "one"), (File.ReadAllText(Old(1)), File.ReadAllText(Old(2))));

            // A file that has reached the size limit is rolled before the next line is written.
            settings.LogFileMaxSizeEach = 1.Bytes();
            // The first write recreates the live file, which then exceeds one byte. The second
            // write therefore rolls it to .1, pushes "current" to .2 and drops "one".
            await logger.Message(new LogMessage("first", LogAspect.General), true);
            await logger.Message(new LogMessage("second", LogAspect.General), true);

            Assert.Contains("second", File.ReadAllText(log));
            Assert.DoesNotContain("first", File.ReadAllText(log));
            Assert.Contains("first", File.ReadAllText(Old(1)));
            Assert.Equal("current", File.ReadAllText(Old(2)));
            Assert.Equal(3, Directory.GetFiles(folder).Length);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
