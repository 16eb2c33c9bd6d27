/*
 * Represents a case folder. The constructor stores the context and folder path, derives a display
 * name from the folder's name, and then probes the folder for a database file. Setting the folder
 * path also updates the parent-folder path and raises change notifications. Two cases are
 * equivalent only when their repository paths match.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using OblaRo.Services;

namespace OblaRo.Models
{
    public class Case : ObservableObject
    {
        private string _folderPath;
        private string _folderLocationPath;

        public Case(string folderPath, IOblaRoContext oblaRoContext)
        {
            // The context must be assigned before RefreshRepositoryInfo runs, because the probe
            // calls its FileManager, and FolderPath must be set first because every candidate path
            // is combined with it.
            OblaRoContext = oblaRoContext;
            FolderPath = folderPath;
            var regex = new Regex("[A-Za-z]");
            // Only the first ASCII letter is upper-cased because the replace count is 1, so a
            // folder named "smith v jones" becomes "Smith v jones" and "1st case" becomes "1St
            // case".
            Name = regex.Replace(new DirectoryInfo(folderPath).Name, m => m.Value.ToUpper(), 1);
            RefreshRepositoryInfo();
        }

        private void RefreshRepositoryInfo()
        {
            string strDatabaseFilename = "oc_dbase";
            string strDatabaseXPFileSpec = Path.Combine(FolderPath, strDatabaseFilename + ".accdb");
            string strDatabaseLegacyFileSpec = Path.Combine(FolderPath, strDatabaseFilename + ".mdb");
            string strDatabaseSqliteFileSpec = Path.Combine(FolderPath, strDatabaseFilename + ".db");
            string strDatabaseSqliteNewFileSpec = Path.Combine(FolderPath, strDatabaseFilename + ".sqlite");

            // If no candidate file exists the path stays empty rather than null, and
            // IsRepositoryPathValid then checks an empty path.
            RepositoryPath = string.Empty;

            // The first existing file wins, in the order .sqlite, .mdb, .db, .accdb, so a folder
            // holding both oc_dbase.mdb and oc_dbase.db uses the .mdb file.
            if (OblaRoContext.FileManager.IsFile(strDatabaseSqliteNewFileSpec))
            {
                RepositoryPath = strDatabaseSqliteNewFileSpec;
            }
            else if (OblaRoContext.FileManager.IsFile(strDatabaseLegacyFileSpec))
            {
                RepositoryPath = strDatabaseLegacyFileSpec;
            }
            else if (OblaRoContext.FileManager.IsFile(strDatabaseSqliteFileSpec))
            {
                RepositoryPath = strDatabaseSqliteFileSpec;
            }
            else if (OblaRoContext.FileManager.IsFile(strDatabaseXPFileSpec))
            {
                RepositoryPath = strDatabaseXPFileSpec;
            }
            else
            {
                Log.Info("Case database not found.", LogAspect.Case_Lifecycle);
            }
        }

        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            // When the argument is not a Case, the comparison is against null, so it is unequal
            // whenever this case's path is set, including the empty string left after a failed
            // probe.
            return RepositoryPath == (other as Case)?.RepositoryPath;
        }

        private IOblaRoContext OblaRoContext { get; }

        public bool IsRepositoryPathValid => OblaRoContext.FileManager.IsFile(RepositoryPath);

        public bool IsFolderPathValid => OblaRoContext.FileManager.IsFolder(FolderPath);

        public string RepositoryPath { get; protected set; }

        public string FolderPath
        {
            get => _folderPath;
            set
            {
                // When the value is unchanged, SetProperty returns false and neither the location
                // path nor the notification below is updated.
                if (!Notifier.SetProperty(ref _folderPath, value, out var oldValue)) return;

                // A null path leaves the previous location in place; otherwise "C:\cases\Smith"
                // yields "C:\cases".
                if (value != null)
                    FolderLocationPath = Path.GetDirectoryName(value);

                OnPropertyChanged(nameof(FolderPath));
            }
        }

        public string FolderLocationPath
        {
            get => _folderLocationPath;
            private set => Notifier.SetProperty(ref _folderLocationPath, value);
        }

        public string Name { get; protected set; }

        public CaseProperties Properties { get; set; }
    }
}
