/*
 * Relinks one media record to a file the user picks in an open-file dialog. The choice may first
 * be swapped for a same-named file already in the case folder, or for a file beside it whose name
 * matches the record's expected filename. A file outside the case folder is copied in, optionally
 * together with sibling files that the parent's other children are missing. A file inside the case
 * folder only has its relative path recorded on the record and its found siblings. If the parent's
 * first child is among the updated records, the parent copies that child's path and filename, and
 * everything is saved in one repository update.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Commands
{
    public interface IBrowseToMediaCommand : ICommand<IRecordCommandParameter> { }

    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IBrowseToMediaCommand))]
    public class BrowseToMediaCommand : RecordCommandBase, IBrowseToMediaCommand
    {
        public BrowseToMediaCommand(ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Select media";
            Category = CommandCategory.Media;
            IsLongRunning = true;
            IsHotkeyReadOnly = true;
        }

        protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter param, IExecutionStatus status)
        {
            // Records of any other type become null entries, so the command cancels unless exactly
            // one IL2MediaWithFile was passed.
            var records = param?.Records.SelectToArray(r => r as IL2MediaWithFile).AsReadOnlyArray();
            if (records.Count != 1 || records[0] == null)
            {
                return CommandResult.Cancelled;
            }

            var record = records[0];
            var currentPath = record.GetAbsoluteFilePath(OblaRoContext.Case);
            var currentFilename = record.Filename;
            // Serves as the dialog's starting folder and as the base that decides between copying
            // and relinking.
            var destinationFolder = record.GetCaseFolder().GetAbsoluteFolderPath(OblaRoContext.Case);

            var filter = GetFileFilter(record);
            string message = "Open '" + currentFilename + "'";
            var result = await CommandContext.NavigationService.ShowOpenFileDialog(filter, destinationFolder, message);

            if (!result.Result)
            {
                return CommandResult.Cancelled;
            }

            // Only the first selected path is used.
            var selectedMediaPath = result.Paths[0];

            // track the files that are modified
            var recordsToUpdate = new List<IRecord>();
            // May replace the selection with a file from the case folder or a matching file, or
            // throw OperationCanceledException.
            selectedMediaPath = await ConfirmMediaFilename(record, selectedMediaPath);
            IL2MediaWithFile updatedL2Media;
            // A path not under the case folder is copied in; otherwise the records are pointed at
            // the file where it already is.
            if (!OblaRoContext.FileManager.IsRelativePath(destinationFolder, selectedMediaPath))
            {
                var updated = await CopyFilesToCaseFolder(record, selectedMediaPath, status);
                recordsToUpdate.AddRange(updated);
            }
            else
            {
                var updated = await SetRecordPathsToExistingFilesInCaseFolder(record, selectedMediaPath, status);
                recordsToUpdate.AddRange(updated);
            }

            var l1 = record.Parent as IL1MediaWithFile;
            // The parent mirrors its first child when that child was updated, which keeps the
            // parent's RelativePath and Filename in step with that child.
            updatedL2Media = recordsToUpdate.FirstOrDefault(r => r.IsEquivalent(l1?.Children[0])) as IL2MediaWithFile;
            var updatedRecords = recordsToUpdate.Cast<IRecordWithFile>().ToList();

            if (updatedL2Media != null)
            {
                // Inserted at the front so the parent is saved in the same batch as its children.
                recordsToUpdate.Insert(0, l1);
                l1.RelativePath = updatedL2Media.RelativePath;
                l1.Filename = updatedL2Media.Filename;
            }

            await OblaRoContext.Repository.Update(recordsToUpdate.AsReadOnlyArray());

            return CommandResult.Completed;
        }

        /// <summary>
        /// Keeps the choice when its filename matches the expected one, ignoring case. Otherwise it
        /// offers a file of the chosen name already in the case folder, and then a file with the
        /// expected name in the chosen folder.
        /// </summary>
        private async Task<string> ConfirmMediaFilename(IL2MediaWithFile record, string selectedMediaPath)
        {
            await record.Parent.LoadChildren(OblaRoContext.Repository);

            var chosenFilename = Path.GetFileName(selectedMediaPath);
            if (chosenFilename.Equals(record.Filename, StringComparison.OrdinalIgnoreCase))
            {
                return selectedMediaPath;
            }

            var caseFolder = record.GetCaseFolder().GetAbsoluteFolderPath(OblaRoContext.Case);

            string message;
            bool? confirm;

            var destinationFilename = Path.GetFileName(selectedMediaPath);
            string destinationPath = Path.Combine(caseFolder, destinationFilename);

            if (OblaRoContext.FileManager.IsFile(destinationPath))
            {
                message = "A media file with the chosen filename already exists in the case folder:" + Str.Nl2
                        + destinationFilename + Str.Nl2
                        + "Do you want to use the one already in the case folder instead of the one you chose?";

                var messageBox = CommandContext.NavigationService.CreateMessageDialog();
                messageBox.ImageQuestionVisible = true;
                messageBox.ButtonOrder = MessageDialogButtonOrder.CancelNoYes;
                messageBox.SetUp(message, "Confirm Selection", "Use File in Case Folder", "Use Chosen File");
                confirm = await messageBox.ShowDialog();
                // Here a closed dialog (null) counts the same as choosing the picked file.
                return (confirm == true) ? destinationPath : selectedMediaPath;
            }

            var sourceFolder = Path.GetDirectoryName(selectedMediaPath);
            // For example, picking C:\in\clip2.mp4 for a record expecting clip1.mp4 checks whether
            // C:\in\clip1.mp4 exists.
            var originalPath = Path.Combine(sourceFolder, record.Filename);
            if (!File.Exists(originalPath))
            {
                return selectedMediaPath;
            }

            message = "There is another media file in the same location whose filename matches the one that's missing." + Str.Nl2
                    + "File you chose: " + chosenFilename + Str.Nl
                    + "Matching file found: " + record.Filename + Str.Nl2
                    + "Do you want to use the file with the matching filename instead of the one you chose?";

            var mb = CommandContext.NavigationService.CreateMessageDialog();
            mb.ImageQuestionVisible = true;
            mb.ButtonOrder = MessageDialogButtonOrder.CancelNoYes;
            mb.SetUp(message, "Confirm Selection", "Use Matching File", "Use Chosen File", "Cancel");
            confirm = await mb.ShowDialog();
            // In this second dialog, Cancel aborts the whole command.
            if (confirm == null)
            {
                throw new OperationCanceledException();
            }

            return (confirm == true) ? originalPath : selectedMediaPath;
        }

        /// <summary>
        /// Collects the parent's other children whose files are missing but whose filenames exist
        /// in sourceFolder. The record itself is skipped by AutoId.
        /// </summary>
        private async Task<IReadOnlyList<IL2MediaWithFile>> FindExistingSiblings(IL2MediaWithFile record, string sourceFolder)
        {
            var foundSiblings = new List<IL2MediaWithFile>();
            var l1 = record.Parent;
            await l1.LoadChildren(OblaRoContext.Repository);
            foreach (var child in l1.Children.OfType<IL2MediaWithFile>())
            {
                if (child.AutoId == record.AutoId || OblaRoContext.FileManager.FileExists(child))
                {
                    continue;
                }

                var sibPath = child.Filename;
                if (File.Exists(Path.Combine(sourceFolder, sibPath)))
                {
                    foundSiblings.Add(child);
                }
            }

            return foundSiblings;
        }

        private async Task<IReadOnlyList<IL2MediaWithFile>> SetRecordPathsToExistingFilesInCaseFolder(
            IL2MediaWithFile record, string existingPath, IExecutionStatus status)
        {
            string mediaPath = existingPath;
            string destFolder = record.GetCaseFolder().GetAbsoluteFolderPath(OblaRoContext.Case);
            string sourceFolder = Path.GetDirectoryName(mediaPath);
            string relativePath;
            // The caller only gets here when the chosen path lies under the case folder, so
            // failing to compute a relative path is treated as unexpected.
            if (!OblaRoContext.FileManager.TryGetRelativePath(destFolder, sourceFolder, out relativePath))
            {
                Guard.ThrowUnexpected();
            }

            IReadOnlyList<IL2MediaWithFile> foundSiblings = Array.Empty<IL2MediaWithFile>();
            var filename = Path.GetFileName(mediaPath);
            // Ordinal comparison. Siblings are searched only when the chosen file has exactly the
            // expected name; otherwise the record just takes the chosen filename.
            if (filename == record.Filename)
            {
                foundSiblings = await FindExistingSiblings(record, sourceFolder);
            }
            else // Chosen filename is different than the one we're expecting for the record.
            {
                record.Filename = filename;
            }

            // The record comes first, then the siblings, and all of them share one relative path.
            // No files are touched.
            var records = foundSiblings.ToList()
                                       .Prepend(record)
                                       .ToList();
            foreach (var r in records)
            {
                r.RelativePath = relativePath;
            }

            return records;
        }

        private async Task<IReadOnlyList<IL2MediaWithFile>> CopyFilesToCaseFolder(IL2MediaWithFile record,
            string sourcePath, IExecutionStatus status)
        {
            string mediaPath = sourcePath;
            string destFolder = record.GetCaseFolder().GetAbsoluteFolderPath(OblaRoContext.Case);
            string sourceFolder = Path.GetDirectoryName(mediaPath);

            IReadOnlyList<IL2MediaWithFile> foundSiblings = Array.Empty<IL2MediaWithFile>();
            var filename = Path.GetFileName(mediaPath);
            var destPath = Path.Combine(destFolder, filename);
            // May return a different name to avoid overwriting a file; the record's filename is
            // compared against that available name, not the picked one.
            destPath = OblaRoContext.FileManager.GetFirstAvailableFilePath(destPath);
            filename = Path.GetFileName(destPath);
            if (filename == record.Filename)
            {
                var siblings = await FindExistingSiblings(record, sourceFolder);
                if (siblings.Count > 0)
                {
                    // Lists up to 3 names. Exactly 4 siblings shows all four instead of "(+1
                    // more)"; 6 siblings shows 3 names and "(+3 more)".
                    int max = 3;
                    var siblingMessage = "Other associated media files were found in this location:" + Str.Nl2
                                + string.Join(Str.Nl, siblings.Take(max).Select(r => r.Filename));
                    if (siblings.Count == max + 1)
                    {
                        siblingMessage += Str.Nl + siblings[max].Filename;
                    }
                    else if (siblings.Count > max + 1)
                    {
                        var numMore = siblings.Count - max;
                        siblingMessage += Str.Nl + $"(+{numMore:N0} more)";
                    }

                    siblingMessage += Str.Nl2;
                    siblingMessage += "Do you want to include files these as well?";

                    var messageBox = CommandContext.NavigationService.CreateMessageDialog();
                    messageBox.ImageQuestionVisible = true;
                    messageBox.ButtonOrder = MessageDialogButtonOrder.CancelNoYes;
                    messageBox.SetUp(siblingMessage,
                        "Copy Media Files",
                        "Yes, Include All",
                        "Do Not Include");

                    var include = await messageBox.ShowDialog();
                    // Only an explicit Yes includes the siblings; No or closing the dialog copies
                    // just the chosen file.
                    if (include == true)
                    {
                        foundSiblings = siblings;
                    }
                }
            }

            // records, sourcePaths and destPaths use the same order (record first, then siblings
            // by filename), so index i refers to the same record in all three.
            var records = foundSiblings.OrderBy(c => c.Filename)
                                       .Prepend(record)
                                       .ToList();

            var sourcePaths = foundSiblings.OrderBy(c => c.Filename)
                .Select(c => Path.Combine(sourceFolder, Path.GetFileName(OblaRoContext.FileManager.GetAbsoluteFilePath(c))))
                .Prepend(Path.Combine(sourceFolder, Path.GetFileName(mediaPath)))
                .ToList();

            // Siblings keep their own filenames in the case folder; only the chosen file uses the
            // available name computed above.
            var destPaths = foundSiblings.OrderBy(c => c.Filename)
                .Select(c => Path.Combine(destFolder, Path.GetFileName(OblaRoContext.FileManager.GetAbsoluteFilePath(c))))
                .Prepend(Path.Combine(destFolder, Path.GetFileName(destPath)))
                .ToList();

            var sourceFilenames = sourcePaths
                .Select(p => Path.GetFileName(p))
                .ToArray();

            var destFilenames = destPaths
                .Select(p => Path.GetFileName(p))
                .ToArray();

            // Copy files into the case folder.
            int numToShow = 5;

            var messageBox2 = CommandContext.NavigationService.CreateMessageDialog();

            string message;
            string title;
            bool? confirm;
            message = "The following media files will be copied into the case folder:" + Str.Nl2
                    + string.Join(Str.Nl, destFilenames.Take(numToShow));
            // Same truncation with 5: six files lists all six, while eight files lists 5 names and
            // "(+3 more)".
            if (destFilenames.Length == numToShow + 1)
            {
                message += Str.Nl + destFilenames[numToShow];
            }
            else if (destFilenames.Length > numToShow + 1)
            {
                var numMore = destFilenames.Length - numToShow;
                message += Str.Nl + $"(+{numMore:N0} more)";
            }

            message += Str.Nl2;
            message += "Do you want to continue with copying the media files?";

            title = "Copy Media Files";
            messageBox2.ImageInfoVisible = true;
            messageBox2.ButtonOrder = MessageDialogButtonOrder.CancelNoYes;
            messageBox2.SetUp(message, title, "Continue", "Cancel");
            confirm = await messageBox2.ShowDialog();
            // Anything but Continue aborts before any file is copied or the record's filename
            // changes.
            if (confirm != true)
            {
                throw new OperationCanceledException();
            }

            record.Filename = filename;
            var index = -1;
            foreach (var path in sourcePaths)
            {
                index++;
                var destFile = destPaths[index];
                destFile = OblaRoContext.FileManager.PreparePath(destFile);
                // An existing destination is not copied over, and its record's RelativePath is
                // left unchanged.
                if (!File.Exists(destFile))
                {
                    // Copied files sit directly in the case folder, so their relative path is
                    // empty.
                    records[index].RelativePath = "";
                    status.Message = "Copying '" + Path.GetFileName(destFile) + "'";
                    File.Copy(path, destFile);
                    // Reported after each copy using the zero-based index, so the first file
                    // reports 0 of the total.
                    status.SetPercentComplete(index, sourcePaths.Count);
                }
            }

            // Every record is returned, including those whose copy was skipped.
            return records;
        }

        private IFileFilter GetFileFilter(IL2MediaWithFile record)
        {
            // For example, "clip.MXF" gives "mxf", which is put at the front of the configured
            // video extensions if it is missing.
            var fileExt = Path.GetExtension(record.Filename).ToLower().TrimStart('.');
            var videoFileExtensions = OblaRoContext.AppSettings.RegistrationSettings.VideoFileExtensions.ToArray();
            if (!videoFileExtensions.Contains(fileExt, StringComparer.OrdinalIgnoreCase))
            {
                videoFileExtensions = videoFileExtensions.Prepend(fileExt).ToArray();
            }

            // Only DepositionSegment records get the video filter; all others can pick any file.
            if (record is DepositionSegment)
            {
                return new FileFilter("Video Files", videoFileExtensions);
            }

            return FileFilter.AllFiles;
        }
    }
}
