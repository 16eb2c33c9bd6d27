/*
 * Entry point for the preferences utility: on an STA thread it hands Run to the legacy
 * bootstrapper with the Libraries probe folder, and Run builds and runs the WPF App.
 */
using System;
using System.Windows;

namespace OblaRo.Windows.PreferencesUtility
{
    /// <summary>
    /// Main Entry Point
    /// </summary>
    public static class Program
    {
        private const string AppName = "OblaRo Preferences";
        private const string ConfigPath = "Libraries";
        private const string LibPath = "Libraries";

        [STAThread]
        private static void Main()
        {
            Bootstrapper.StartLegacy(AppName, Run, LibPath);
        }

        private static void Run()
        {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
