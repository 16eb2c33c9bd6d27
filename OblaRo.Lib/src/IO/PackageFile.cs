/*
 * Represents a package as a zip archive, with a temporary folder as its working copy, split into
 * fixed subfolders for documents, notebooks, treatments, scripts and settings. A package is opened
 * by extracting the archive into a new PackageFileExtract, or a new one starts empty. Callers list
 * each subfolder's entries through the TryGet methods, and Save zips the folder's contents back
 * into an archive and returns a PackageFile for it. Both types pass along the IFileManager they
 * were built with.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using OblaRo.Collections;

namespace OblaRo.IO
{
    public class PackageFile : FileBase
    {
        public PackageFile(string path, IFileManager fileManager)
            :base(path, fileManager)
        {
        }

        /// <summary>
        /// Starts a new, empty working folder for building a package; nothing is read from this
        /// package's own path.
        /// </summary>
        protected PackageFileExtract CreateEmptyInTempFolder()
        {
            return new PackageFileExtract(FileManager);
        }

        protected PackageFileExtract ExtractToTempFolder()
        {
            return PackageFileExtract.Extract(this);
        }
    }

    public class PackageFileExtract : TempFolder
    {
        /// <summary>
        /// These subfolder names become the top-level folders inside the zip, because Save zips the
        /// folder's contents without the folder itself.
        /// </summary>
        private readonly string DocumentsPackagePath = "_documents";
        private readonly string NotebooksPackagePath = "_notebooks";
        private readonly string TreatmentsPackagePath = "_treatments";
        private readonly string ScriptsPackagePath = "_scripts";
        private readonly string SettingsPackagePath = "_settings";

        public PackageFileExtract(IFileManager fileManager)
            : base("_oblaro_package_", fileManager)
        {
        }

        /// <summary>
        /// Each path property calls EnsureSubfolder with its fixed name on every get.
        /// </summary>
        public string NotebooksPath => EnsureSubfolder(NotebooksPackagePath);

        public string ScriptsPath => EnsureSubfolder(ScriptsPackagePath);

        public string TreatmentsPath => EnsureSubfolder(TreatmentsPackagePath);

        public string DocumentsPath => EnsureSubfolder(DocumentsPackagePath);

        public string SettingsPath => EnsureSubfolder(SettingsPackagePath);

        /// <summary>
        /// Each TryGet method returns false with an empty list when the subfolder is missing or
        /// holds no entries. Settings and notebooks list files only, in the order
        /// Directory.GetFiles gives.
        /// </summary>
        public bool TryGetSettingsPaths(out IReadOnlyArray<string> settingsPaths)
        {
            settingsPaths = ReadOnlyArray<string>.Empty;
            var settingsPath = SettingsPath;
            if (!Directory.Exists(settingsPath))
            {
                return false;
            }

            settingsPaths = Directory.GetFiles(settingsPath).AsReadOnlyArray();
            return settingsPaths.Count > 0;
        }

        public bool TryGetNotebookPaths(out IReadOnlyArray<string> notebookPaths)
        {
            notebookPaths = ReadOnlyArray<string>.Empty;
            var notebookPath = NotebooksPath;
            if (!Directory.Exists(notebookPath))
            {
                return false;
            }

            notebookPaths = Directory.GetFiles(notebookPath).AsReadOnlyArray();
            return notebookPaths.Count > 0;
        }

        public bool TryGetTreatmentPaths(out IReadOnlyArray<string> treatmentPaths)
        {
            treatmentPaths = ReadOnlyArray<string>.Empty;
            var treatmentPath = TreatmentsPath;
            if (!Directory.Exists(treatmentPath))
            {
                return false;
            }

            // Only treatment files are sorted, by full path with the default string comparer, so
            // they come back in a stable order.
            treatmentPaths = Directory.GetFiles(treatmentPath).OrderBy(p => p).ToReadOnly();
            return treatmentPaths.Count > 0;
        }

        public bool TryGetScriptPaths(out IReadOnlyArray<string> scriptPaths)
        {
            scriptPaths = ReadOnlyArray<string>.Empty;
            var scriptPath = ScriptsPath;
            if (!Directory.Exists(scriptPath))
            {
                return false;
            }

            // Scripts and documents use GetFileSystemEntries, so subfolders are listed alongside
            // files.
            scriptPaths = Directory.GetFileSystemEntries(scriptPath).AsReadOnlyArray();
            return scriptPaths.Count > 0;
        }

        public bool TryGetDocumentPaths(out IReadOnlyArray<string> documentPaths)
        {
            documentPaths = ReadOnlyArray<string>.Empty;
            var documentPath = DocumentsPath;
            if (!Directory.Exists(documentPath))
            {
                return false;
            }

            documentPaths = Directory.GetFileSystemEntries(documentPath).AsReadOnlyArray();
            return documentPaths.Count > 0;
        }

        public PackageFile Save(string packagePath)
        {
            var packageFolder = System.IO.Path.GetDirectoryName(packagePath);
            FileManager.EnsureFolder(packageFolder);

            // Throws IOException if a file already exists at packagePath, since
            // CreateFromDirectory does not overwrite.
            ZipFile.CreateFromDirectory(Path, packagePath, CompressionLevel.Optimal, false);

            return new PackageFile(packagePath, FileManager);
        }

        public static PackageFileExtract Extract(PackageFile source)
        {
            var destination = new PackageFileExtract(source.FileManager);
            // Extracts without overwrite, so an existing file at any entry's target in the new
            // folder makes this throw.
            ZipFile.ExtractToDirectory(source.Path, destination.Path);
            return destination;
        }
    }
}
