/*
 * Creates a uniquely named folder under the file manager's temp location and deletes it, with all
 * its contents, on disposal. Subfolders are returned as their own TempFolder objects, so each can
 * be disposed separately, and deleting the parent also removes them. The file path helpers combine
 * this folder's path with a name and let the file manager pick an unused path.
 */
using System;
using System.IO;

namespace OblaRo.IO
{
    public class TempFolder : Disposable, IHasPath
    {
        public IFileManager FileManager { get; }

        public string Path { get; }

        public TempFolder(IFileManager fileManager)
            : this("", fileManager)
        {
        }

        public TempFolder(string folderNamePrefix, IFileManager fileManager)
            : this(GeneratePath(folderNamePrefix, fileManager), true, fileManager)
        {
        }

        /// <summary>
        /// Both public constructors pass createNow as true, so the folder exists as soon as the
        /// object does.
        /// </summary>
        private TempFolder(string fullPath, bool createNow, IFileManager fileManager)
        {
            FileManager = fileManager;

            Path = fullPath;
            if (createNow)
            {
                fileManager.EnsureFolder(fullPath);
            }
        }

        public string GetFirstAvailableFilePath(string filename)
        {
            var fullPath = System.IO.Path.Combine(Path, filename);
            return FileManager.GetFirstAvailableFilePath(fullPath, null);
        }

        public string GetFirstAvailableFilePathWithExtension(string extension)
        {
            // No dot is added. For example, extension ".tmp" yields a hyphenated GUID name such as
            // xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.tmp.
            var name = Guid.NewGuid().ToString() + extension;
            return GetFirstAvailableFilePath(name);
        }

        public TempFolder AddSubfolder()
        {
            // The subfolder gets a GUID name and is created inside this folder.
            return new TempFolder(EnsureSubfolder(Guid.NewGuid().ToString("N")), true, FileManager);
        }

        public TempFolder AddSubfolder(string name)
        {
            return new TempFolder(EnsureSubfolder(name), true, FileManager);
        }

        public void Delete()
        {
            var path = Path;
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            if (!Directory.Exists(path))
            {
                return;
            }

            // Deletion is recursive and any failure is swallowed, so disposal does not throw when
            // files are locked or already gone.
            try
            {
                Directory.Delete(path, true);
            }
            catch
            {
            }
        }
        protected string EnsureSubfolder(string folderName)
        {
            var folderPath = System.IO.Path.Combine(Path, folderName);
            FileManager.EnsureFolder(folderPath);

            return folderPath;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                Delete();
            }
        }

        private static string GeneratePath(string folderNamePrefix, IFileManager fileManager)
        {
            // Prefix "Export" gives Export followed by 32 hex digits, because GUID format N has no
            // hyphens; an empty prefix gives just the digits.
            return System.IO.Path.Combine(fileManager.Paths.TempFolder, folderNamePrefix + Guid.NewGuid().ToString("N"));
        }
    }
}
