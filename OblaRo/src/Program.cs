using System;

namespace OblaRo.Windows
{
    /// <summary>
    /// Main Entry Point of the main program.
    /// </summary>
    public static class Program
    {
        private const string AppName = "OblaRo";
        private const string LibPath = "Libraries";

        /// <summary>
        /// WPF requires the UI thread to be STA.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Runs in the current AppDomain, adding Libraries and its architecture subfolder to
            // the probe path, as the Preferences Utility does.
            Bootstrapper.StartLegacy(AppName, Run, LibPath);
        }

        private static void Run()
        {
            var app = new App2();
            app.InitializeComponent();
            app.Run();
        }
    }
}
