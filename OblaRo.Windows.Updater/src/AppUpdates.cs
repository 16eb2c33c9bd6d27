/*
 * Holds an array of release entries together with one install path string.
 */
using OblaRo.Models;
namespace OblaRo.Windows.Updater
{
   public class AppUpdates
    { 


        public AppUpdate[] Releases { get; set; }

        public string InstallPath { get; set; }
    }
}
