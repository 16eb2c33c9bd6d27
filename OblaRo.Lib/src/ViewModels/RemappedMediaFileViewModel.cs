/*
 * Tracks one media file record while the user remaps its path, keeping the record's original
 * absolute path, the path now chosen, and an optional source to copy from when the chosen file
 * lies outside the case folder. Every assignment to Path recomputes DisplayPath and Status through
 * OnPathChanged and UpdateStatus, so CopyFromPath has to be set before Path for a pending copy to
 * show as ReadyToCopy. BrowseToFile lets the user pick a file, then searches that file's folder
 * for other missing media under the same parent record and can remap the matching entries in
 * Segments in one step.
 */
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Collections;

namespace OblaRo.ViewModels {

    public class RemappedMediaFileViewModel : ViewModelBase {

        private string _path;
        private string _diplayPath;
        /// <summary>
        /// Source file to be copied into the case folder; null when the chosen path is used where
        /// it is.
        /// </summary>
        private string? _copyFromPath;

        protected ICaseContext CaseContext { get; }

        public RemapMediaFilesViewModel Owner { get; }
        public int Number { get; }
        public IL1Media Group { get; }
        /// <summary>
        /// The list given as siblings to the constructor; BrowseToFile compares each entry's
        /// current file name against the files found next to the one the user picked.
        /// </summary>
        public List<RemappedMediaFileViewModel> Segments { get; set; }

        public RemappedFileStatus Status { get; private set; } = RemappedFileStatus.OK;

        public IL2MediaWithFile Record { get; }

        public string OriginalPath { get; }

        public string Filename {
            get => System.IO.Path.GetFileName(Path);
        }

        public string DisplayPath {
            get => _diplayPath;
            set {
                if (Notifier.SetProperty(ref _diplayPath, value, out _)) {
                    OnPropertyChanged();
                }
            }
        }

        public string Path {
            get => _path;
            set {
                // The result of SetProperty is ignored, so assigning the same path still reruns
                // OnPathChanged and rebuilds DisplayPath and Status.
                Notifier.SetProperty(ref _path, value, out _);
                OnPathChanged();
                OnPropertyChanged();
            }
        }

        public string? CopyFromPath {
            get => _copyFromPath;
            private set {
                if (Notifier.SetProperty(ref _copyFromPath, value, out _)) {
                    OnPropertyChanged();
                }
            }
        }

        public bool IsModified {
            // Reads the current Status, which UpdateStatus itself consults, so once a file is
            // Updated it stays Updated while its path points to an existing file, until Revert
            // passes isReverting; any path that differs from the original counts as modified.
            get => Status.EqualsAny(RemappedFileStatus.Updated, RemappedFileStatus.ReadyToCopy) || (Path != OriginalPath);
        }

        public RemappedMediaFileViewModel(IL2MediaWithFile record, IL1Media group, List<RemappedMediaFileViewModel> siblings, int number, RemapMediaFilesViewModel owner, ICaseContext caseContext, IViewModelContext viewModelContext) : base(viewModelContext) {

            CaseContext = caseContext;
            Record = record;
            Group = group;
            Segments = siblings;
            Number = number;
            Owner = owner;
            OriginalPath = record.GetAbsoluteFilePath();
            // CaseContext must already be assigned here, because setting Path runs OnPathChanged,
            // which reads CaseContext.CasePaths.
            Path = OriginalPath;
        }

        public async Task BrowseToFile() {
            var basePath = CaseContext.CasePaths.GetAbsoluteFolderPath(Record.GetCaseFolder())!;
            var filename = System.IO.Path.GetFileName(Path);
            // Only the owner's first browse starts in the record's case folder; after that, a null
            // initial directory is passed to the dialog.
            var initialDir = Owner.HasBrowsedForFile ? null : basePath;

            var filter = ViewModelContext.FileManager.GetFileFilter(Record);
            var result = await NavigationService.ShowOpenFileDialog(filter, initialDir, $"Remap path for '{filename}'", filename: filename);
            if (!result.Result) return;

            Owner.HasBrowsedForFile = true;
            var newPath = result.Paths[0];
            // A pick inside the case folder is used in place; CopyFromPath is cleared first so the
            // status computed by the Path setter is not ReadyToCopy.
            if (OblaRoContext.FileManager.TryGetRelativePath(basePath, newPath, out _)) {
                CopyFromPath = null;
                Path = newPath;
            } else {
                // outside of case folder, copy over
                CopyFromPath = newPath;
                filename = System.IO.Path.GetFileName(newPath);
                var path = System.IO.Path.Combine(basePath, filename);
                // The copy target is the picked file name inside the case folder, passed through
                // GetFirstAvailableFilePath; CopyFromPath was set above, so the Path assignment
                // yields ReadyToCopy.
                path = OblaRoContext.FileManager.GetFirstAvailableFilePath(path);
                Path = path;
            }
            // Check the copied-from folder for other files
            var copyFolderPath = newPath[..newPath.LastIndexOf('\\')];
            var foundSiblings = await FindExistingSiblings(Record, copyFolderPath, CaseContext);
            if (foundSiblings.Count > 0) {
                var filenames = foundSiblings.Select(s => s.Filename).ToList();
                // One name gives "file was", two or more give "files were".
                var wereWas = filenames.Count > 1 ? "files were" : "file was";
                var msg = $"The following media {wereWas} also found in the folder:{Str.Nl2}"
                        + $"{filenames.Join(Str.Nl, 5)}{Str.Nl2}"
                        + $"Do you want to automatically match these with the other segments?";
                // The No button is hidden and Cancel is captioned No, so the user sees Yes and No,
                // and only DialogResult.Yes goes on to remap.
                var dialogConfig = new MessageBoxConfig() {
                    Icon = MessageBoxIcon.Info,
                    Title = "Found Associated Media", Message = msg,
                    ButtonOrder = MessageBoxButtonOrder.CancelNoYes, IsCancelOptionVisible = true, IsNoOptionVisible = false,
                    CancelCaption = "No", YesOkCaption = "Yes",
                };
                var dlg = NavigationService.CreateMessageDialog(dialogConfig);
                var result2 = await dlg.ShowDialog();
                if (result2 == DialogResult.Yes) {
                    // Matching uses exact, case-sensitive equality between each segment's current
                    // file name and the sibling record's Filename; each match gets a copy source
                    // in the picked folder and a target of the same name directly in the case
                    // folder, set in that order so its status becomes ReadyToCopy.
                    foreach (var segment in Segments) {
                        var segmentFilename = segment.Filename;
                        for (var i = 0; i < foundSiblings.Count; i++) {
                            var foundFilename = foundSiblings[i].Filename;
                            if (segmentFilename.Equals(foundFilename)) {
                                segment.Owner.HasBrowsedForFile = true;
                                segment.CopyFromPath = System.IO.Path.Combine(copyFolderPath, foundSiblings[i].Filename);
                                segment.Path = System.IO.Path.Combine(basePath, foundSiblings[i].Filename);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the parent's children from the repository, then keeps each IL2MediaWithFile other
        /// than this record (compared by AutoId) whose own file is absent from disk but whose
        /// Filename exists in sourceFolder; the list is empty when none qualify.
        /// </summary>
        private static async Task<IReadOnlyList<IL2MediaWithFile>> FindExistingSiblings(IL2MediaWithFile record, string sourceFolder, ICaseContext caseContext) {
            var foundSiblings = new List<IL2MediaWithFile>();

            var l1Record = record.Parent;
            await l1Record.LoadChildren(caseContext.Repository);
            foreach (var child in l1Record.Children.OfType<IL2MediaWithFile>()) {
                if (child.AutoId != record.AutoId
                    && !File.Exists(child.GetAbsoluteFilePath())) {
                    var siblingFilename = child.Filename;
                    if (File.Exists(System.IO.Path.Combine(sourceFolder, siblingFilename))) {
                        foundSiblings.Add(child);
                    }
                }
            }
            return foundSiblings;
        }

        public void Revert() {
            CopyFromPath = null;
            Path = OriginalPath;
            // The Path assignment above can keep a stale Updated status, because IsModified reads
            // the old Status; this call with isReverting set turns an existing file back to OK.
            UpdateStatus(isReverting: true);
        }

        protected void OnPathChanged() {
            var path = Path;

            var caseFolderPath = CaseContext.CasePaths.CaseFolder!;
            // Shown relative to the case folder when the path lies inside it, else as the full
            // path; DisplayPath is rebuilt on each change, so the suffix below never piles up.
            if (OblaRoContext.FileManager.TryGetRelativePath(caseFolderPath, path, out var relPath)) {
                DisplayPath = relPath!;
            } else {
                DisplayPath = path!;
            }

            UpdateStatus();

            // Checked after UpdateStatus so that the suffix reflects the new path.
            if (Status == RemappedFileStatus.Missing) {
                DisplayPath += "  (not found)";
            }

            OnPropertyChanged(nameof(IsModified));
        }

        private void UpdateStatus(bool isReverting = false) {
            // A pending copy takes precedence, and no existence check is made on Path in that
            // case.
            if (CopyFromPath != null) {
                Status = RemappedFileStatus.ReadyToCopy;
            } else if (OblaRoContext.FileManager.IsFile(Path)) {
                if (IsModified && !isReverting) {
                    Status = RemappedFileStatus.Updated;
                } else {
                    Status = RemappedFileStatus.OK;
                }
            } else {
                Status = RemappedFileStatus.Missing;   // path does not exist
            }

            OnPropertyChanged(nameof(IsModified));
            OnPropertyChanged(nameof(Status));
        }
    }
}
