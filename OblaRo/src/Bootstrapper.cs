/*
 * Prepares the runtime before the WPF app runs and reports fatal errors. Start creates a second
 * AppDomain whose config file and probe path come from the caller's folders and runs the app
 * callback inside it. StartLegacy runs the callback in the current domain after widening its probe
 * path. In both, the unhandled-exception and assembly-resolve handlers stay attached for the run
 * and are detached afterwards. The error paths end in HandleError, which appends to a log under
 * AppData and then shows a dialog, falling back to a plain message box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Policy;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using OblaRo.Windows.Controls;

namespace OblaRo.Windows
{
    /// <summary>
    /// Responsible for setting up the AppDomain before running the app.
    /// </summary>
    internal static class Bootstrapper
    {
        /// <summary>
        /// The new domain reuses the current domain's evidence and base directory. Its config file
        /// keeps the current config file's name but is read from configFolder.
        /// </summary>
        public static void Start(string appName, string configFolder, Action run, params string[] libSearchPaths)
        {
            // A CannotUnloadAppDomainException is swallowed silently; any other failure while
            // creating or running the domain goes to HandleError.
            try
            {
                AppName = appName;
                var filename = System.IO.Path.GetFileName(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
                var evidence = AppDomain.CurrentDomain.Evidence;
                var domainSetup = new AppDomainSetup
                {
                    ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                    ConfigurationFile = System.IO.Path.Combine(configFolder, filename),
                    PrivateBinPath = GetBinPath(libSearchPaths)
                };

                var domain = AppDomain.CreateDomain("BootstrappedDomain", evidence, domainSetup);

                try
                {
                    domain.UnhandledException += HandleUnhandledException;
                    domain.AssemblyResolve += HandleAssemblyResolve;
                    // DoCallBack runs the callback inside the new domain and returns only after it
                    // finishes, so the handlers stay attached for the whole run.
                    domain.DoCallBack(run.Invoke);
                }
                finally
                {
                    if (Debugger.IsAttached)
                    {
                        Thread.Sleep(2000); // hack for debugger
                    }
                    domain.UnhandledException -= HandleUnhandledException;
                    domain.AssemblyResolve -= HandleAssemblyResolve;
                }
            }
            catch (CannotUnloadAppDomainException)
            {
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }

        [Obsolete]
        public static void StartLegacy(string appName, Action run, params string[] libSearchPaths)
        {
            try
            {
                AppName = appName;
                var domain = AppDomain.CurrentDomain;
                // The private path is extended only when at least one search path is given; with
                // none, probing in the current domain is left unchanged.
                if (libSearchPaths.Any())
                {
                    var binPath = GetBinPath(libSearchPaths);
                    domain.AppendPrivatePath(binPath);
                }
                try
                {
                    domain.UnhandledException += HandleUnhandledException;
                    domain.AssemblyResolve += HandleAssemblyResolve;
                    // The callback runs synchronously on the calling thread, so the finally block
                    // detaches the handlers once the app returns or throws.
                    run();
                }
                finally
                {
                    domain.UnhandledException -= HandleUnhandledException;
                    domain.AssemblyResolve -= HandleAssemblyResolve;
                }
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }

        /// <summary>
        /// Uses the exception message as the headline and the full ToString text, including the
        /// stack trace, as the details.
        /// </summary>
        public static void HandleError(Exception ex) => HandleError(ex.Message, ex.ToString());

        public static void HandleError(string message, string? details = null)
        {
            var logged = false;
            try
            {
                // Logging happens before any dialog, so the entry is written even if showing the
                // dialog throws.
                logged = LogCriticalError(message, details);
                ShowError(message, details);
            }
            catch
            {
                // The plain message box appears when logging failed or details exist; if the log
                // write succeeded and details are null, a failing dialog leads to nothing more
                // being shown.
                if (!logged || details != null)
                {
                    ShowSimpleError(message, details); // use the plain/basic error dialog
                }
            }
        }

        /// <summary>
        /// Show a fancy/nice error dialog.
        /// </summary>
        private static void ShowError(string message, string detail)
        {
            var text = $"A critical error has occurred. {ProcessName} must now close." + Nl2 +
                       "See below for details.";
            // The dialog's detail area repeats the message, then a blank line, then the details.
            new SimpleErrorDialog { Message = text, Detail = message + Nl2 + detail }.ShowDialog();
        }

        /// <summary>
        /// Show a simple/plain error dialog.
        /// </summary>
        private static void ShowSimpleError(string message, string detail)
        {
            var text =
                $"A critical error occurred while opening {ProcessName}." + Nl2 +
                $"Please reinstall the app or restart your computer, and try again." + Nl2 +
                message + Nl2 +
                detail;
            // Texts over 1000 characters keep their first 1000 plus an ellipsis, 1003 characters
            // in all.
            if (text.Length > 1000)
            {
                text = text.Substring(0, 1000) + "...";
            }
            MessageBox.Show(text, "Critical Error");
        }

        private static string Nl => Environment.NewLine;

        private static string Nl2 => Environment.NewLine + Environment.NewLine;

        /// <summary>
        /// GetFileNameWithoutExtension drops everything after the last dot, so a process named a.b
        /// is shown as a.
        /// </summary>
        private static string ProcessName =>
            System.IO.Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().ProcessName);

        #region Logging

        /// <summary>
        /// Attempt to write to the default log file.
        /// </summary>
        private static bool LogCriticalError(string message, string? details = null)
        {
            // Any failure other than an IOException on append, such as being unable to create the
            // folder, is caught here and reported as false.
            try
            {
                var path = DefaultCriticalErrorLog;
                EnsureDirectory(DefaultLogFolder);
                var date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                // An entry is the timestamp, message and details joined by tabs; null details
                // become an empty last field.
                var entry = string.Join("\t", date, message, details ?? string.Empty);

                // At most five append attempts: each IOException waits 50 ms, so a locked file
                // costs about 250 ms before false is returned.
                for (var i = 0; i < 5; i++)
                {
                    try
                    {
                        File.AppendAllText(path, Nl + entry, Encoding.UTF8);
                        return true;
                    }
                    catch (IOException)
                    {
                        Task.WaitAll(Task.Delay(50)); // wait for possible file lock
                    }
                }
            }
            catch
            {
                // ignored
            }

            return false;
        }

        /// <summary>
        /// AppName is null until Start or StartLegacy sets it, so the process name is used instead,
        /// e.g. AppData\OblaRo Technology\OblaRo Preferences\Logs.
        /// </summary>
        private static string DefaultLogFolder =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OblaRo Technology", AppName ?? ProcessName, "Logs");
        private static string DefaultCriticalErrorLog => System.IO.Path.Combine(DefaultLogFolder, "OblaRoDiagnostics.Critical.txt");

        #endregion

        #region Assembly Resolution

        /// <summary>
        /// Builds a semicolon-separated probe list of each path and its architecture subfolder,
        /// then the base folder and its subfolder. For example, Libraries in a 64-bit process gives
        /// Libraries;Libraries\x64;.;.\x64.
        /// </summary>
        private static string GetBinPath(params string[] paths)
        {
            var list = new List<string>();
            foreach (var path in paths.Append("."))
            {
                list.Add(path);
                list.Add(System.IO.Path.Combine(path, ArchitecturePath));
            }

            return string.Join(";", list);
        }

        /// <summary>
        /// Creates the parent folder first and then the folder itself, each only if missing.
        /// </summary>
        private static void EnsureDirectory(string directoryPath)
        {
            var parentPath = System.IO.Path.GetDirectoryName(directoryPath);
            var folderName = System.IO.Path.GetFileName(directoryPath);

            if (!Directory.Exists(System.IO.Path.GetDirectoryName(directoryPath)))
            {
                Directory.CreateDirectory(parentPath);
            }

            if (!Directory.Exists(directoryPath))
            {
                System.IO.Directory.CreateDirectory(directoryPath);
            }
        }

        /// <summary>
        /// Requests whose full name contains any of these substrings are answered with null at
        /// once.
        /// </summary>
        private static string[] IgnoredAssemblyResolve { get; } =
        {
            ".resources,", // .NET WPF XAML compiled resources
            ".XmlSerializers", // .NET assembly generated by the XML serializer
            "System.Data.SQLite.SEE.License", // SQLite encryption extension license
        };

        /// <summary>
        /// Holds each full name this handler has tried to load, so a repeated request for the same
        /// name returns null without loading again.
        /// </summary>
        private static List<string> UnresolvedAssemblies { get; } = new List<string>();

        private static Assembly? HandleAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var an = new AssemblyName(args.Name);

            // Matching is a substring test on the full name; for example, a request like
            // App.resources, Version=... contains .resources, and is skipped.
            if (IgnoredAssemblyResolve.Any(i => an.FullName.Contains(i)))
            {
                return null;
            }

            // An already loaded assembly with the same simple name is returned, whatever version,
            // culture or key was requested.
            var e = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == an.Name);
            if (e == null)
            {
                if (UnresolvedAssemblies.Contains(an.FullName))
                {
                    return null;
                }

                UnresolvedAssemblies.Add(an.FullName);

                // Loading by simple name alone drops version and key, so any version found on the
                // probe path is accepted.
                e = Assembly.Load(new AssemblyName(an.Name));

            }
            if (e != null)
            {
                return e;
            }
            
            var message = $"Failed to locate library: '{an}'";
            // With a WPF Application present, the error is queued to its dispatcher; without one
            // it is handled on the resolving thread.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                HandleError(message, null);
                return null;
            }

            dispatcher.InvokeAsync(() => HandleError(message, null));
            return null;
        }

        private static void HandleUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // When ExceptionObject is not an Exception, a generic message is reported with the
            // event args' string as details.
            if (e.ExceptionObject is Exception ex)
            {
                HandleError(ex);
                return;
            }

            HandleError("An unknown error has occurred.", e.ToString());
        }

        private static string AppName { get; set; }

        #endregion

        /// <summary>
        /// Chosen by process bitness, not the OS, so a 32-bit process on 64-bit Windows probes x86
        /// folders.
        /// </summary>
        private static string ArchitecturePath { get; } = Environment.Is64BitProcess ? "x64" : "x86";
    }
}
