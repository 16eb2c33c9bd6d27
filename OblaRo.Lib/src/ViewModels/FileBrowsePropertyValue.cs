/*
 * Lets the user pick a media file for a record through an open-file dialog and stores it as a
 * folder and filename relative to the case folder. The popup editor holds the case context and
 * then loops: it shows the dialog, warns about and rejects selections outside the case folder, and
 * writes the relative folder and filename for a valid one. Cancelling either dialog throws
 * OperationCanceledException, which ends the loop and is swallowed by ShowPopupEditor.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using OblaRo;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;


namespace OblaRo.ViewModels
{
    public class FileBrowsePropertyValue : WriteablePropertyValue
    {
        public FileBrowsePropertyValue(string name, DataField field, IRecord record,
            PropertiesViewModel vm)
            : base(name, field, record, vm)
        {
            HasPopupEditor = true;
            ShowPopupCaption = "Choose a File";
        }


        public override async Task ShowPopupEditor()
        {
            if (!ViewModelContext.Case.TryHold(out var caseContext))
                return;

            try
            {
                if (Record is IRecordWithFile r)
                {
                    await BrowseToSetFilename(r, caseContext);
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                caseContext?.Dispose();
            }
        }


        private async Task BrowseToSetFilename(IRecordWithFile r, ICaseContext caseContext)
        {
            var caseFolder = r.GetCaseFolder();
            var caseFolderPath = caseContext.CasePaths.GetAbsoluteFolderPath(caseFolder);

            for (; ; ) // Repeat until valid selection made
            {
                // The dialog opens in the folder of the record's current absolute file path, with
                // that filename preselected.
                var path = r.GetAbsoluteFilePath();

                var dir = Path.GetDirectoryName(path);
                var filename = Path.GetFileName(path);

                var filter = ViewModel.ViewModelContext.FileManager.GetFileFilter(r);

                var title = $"Select media file for '{r.GetLabel()}'";

                var fileResult = await ViewModelContext.NavigationService.ShowOpenFileDialog(filter, dir, title, false, filename);
                // A false result means the dialog was dismissed; throwing here ends the loop, and
                // ShowPopupEditor swallows the exception.
                if (!fileResult.Result)
                    throw new OperationCanceledException();

                var selectedPath = fileResult.Paths[0];

                // An invalid path returns false after the user chooses Go Back, so the loop shows
                // the file dialog again; a valid path falls through to the break.
                if (await IsPathValid(selectedPath, caseFolderPath))
                {
                    if (ViewModelContext.FileManager.TryGetRelativePath(caseFolderPath, selectedPath, out var relativePath))
                    {
                        // For a relative path of Video\a.mp4, the record's RelativePath becomes
                        // Video and a.mp4 is passed to SetValue.
                        var relativeDir = Path.GetDirectoryName(relativePath);
                        var relativeFilename = Path.GetFileName(relativePath);

                        // Hack ALERT: It is a data integrity requirement that a file has only one owner--
                        // i.e. that the file is not attached to more than one record. However, at
                        // the case level, L2s reference their parent L1 media rather than owning their
                        // own copy. So when L2's file is changed, their associated L1 file (if any)
                        // must also be changed.

                        if (r is IL1Media l1)
                        {
                            // RelativePath is set on the record first, so the save of this record
                            // that SetValue makes includes it.
                            l1.RelativePath = relativeDir;
                            await SetValue(relativeFilename);
                        }
                        else if (r is IL2Media l2)
                        {
                            l2.RelativePath = relativeDir;
                            await SetValue(relativeFilename);

                            // Only the L2 at child index 0 passes its file on to the parent L1.
                            // The parent gets its own write because SetValue saves only this
                            // record.
                            if (await caseContext.Repository.Read(context => l2.GetChildIndex(context)) == 0 &&
                                l2.Parent is IL1Media l2Parent)
                            {
                                l2Parent.RelativePath = relativeDir;
                                l2Parent.Filename = relativeFilename;
                                await caseContext.Repository.Write(w => w.Save(l2Parent));
                            }
                        }
                    }
                    break;
                }
            }
        }


        private async Task<bool> IsPathValid(string path, string caseFolderPath)
        {
            if (!ViewModelContext.FileManager.TryGetRelativePath(caseFolderPath, path, out var relativePath))
            {
                var message = "The selected path must be within the following case folder:" + Str.Nl2 +
                    caseFolderPath + Str.Nl2 +
                    "If you'd like to use media in a different folder, you can remap case folders in preferences.";
                var vm = ViewModelContext.NavigationService.CreateMessageDialog();
                vm.Configure(message, null, "Go Back", null, "Cancel");
                vm.Icon = MessageBoxIcon.Warning;
                // Go Back fills the Yes position, so it returns false and the dialog is retried;
                // any other answer, including Cancel, aborts the whole edit.
                if (await vm.ShowDialog() != DialogResult.Yes)
                    throw new OperationCanceledException();
                
                return false;
            }

            return true;
        }
    }
}
