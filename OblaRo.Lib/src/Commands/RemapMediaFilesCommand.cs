/*
 * Lets the user point media records at different files on disk, and copies files into the case
 * folder when they live elsewhere. A selection of exactly one IL2MediaWithFile goes through an
 * open-file dialog and confirmation prompts: ConfirmMediaFilename, then either
 * SetRecordPathsToExistingFilesInCaseFolder or CopyFilesToCaseFolder. Any other selection goes
 * through the remap view model. Both paths change the records only in memory, though they may copy
 * files on disk. ExecuteOverride then copies the first child's path onto each changed parent L1
 * and saves parents and children in one read-write context. A cancelled dialog surfaces as
 * OperationCanceledException, which is thrown before anything is saved.
 */
using OblaRo.Threading;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace OblaRo.Commands;

public interface IRemapMediaFilesCommand : ICommand<IRecordCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IRemapMediaFilesCommand))]
public class RemapMediaFilesCommand : RecordCommandBase, IRemapMediaFilesCommand
{
  /// <summary>
  /// Builds the remap view model for a case; a new one is requested on each multi-record run.
  /// </summary>
  private readonly Func<ICaseContext, IRemapMediaFilesViewModel> _remapFactory;

  public RemapMediaFilesCommand(Func<ICaseContext, IRemapMediaFilesViewModel> remapFactory, ICommandContext commandContext) : base(commandContext)
  {
    this.DisplayName = "Remap Media Files";
    this.Category = CommandCategory.Media;
    this.IsLongRunning = true;

    _remapFactory = remapFactory;
  }

  protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
  {
    var l2s = GetRecords<IMediaRecord>(param, false, true);
    if (l2s.Count == 0)
      return CommandResult.Cancelled;

    // Remap one or many media files
    IReadOnlyArray<IL2MediaWithFile> updated;
    // A single record takes the dialog path only when it is an IL2MediaWithFile; a single record
    // of another media type goes to the view model.
    if (l2s.Count == 1 && l2s[0] is IL2MediaWithFile single)
      updated = await Remap(single, caseContext, status);
    else
      updated = await Remap(l2s, caseContext, status);

    // Build a list of all updated L1s
    var updatedParents = new List<IL1MediaWithFile>();
    var l1s = updated // List of all L2s updated
      .Select(u => u.Parent as IL1MediaWithFile) // Get parent L1s
      .WhereNotNull() // Skip if null
      .Distinct(EquivalenceComparer<IL1MediaWithFile>.Default) // Reduce list to unique AutoIds
      .ToReadOnly();
    // Each L1 mirrors the location of its first child (index 0), so its RelativePath and Filename
    // are copied from that child. A parent whose first child is not an IL2MediaWithFile, or whose
    // paths already match, is left out of the save.
    foreach (var l1 in l1s) {
      var l2 = await caseContext.Repository.Read(r => l1.GetChildAt(0, r), CancellationToken.None) as IL2MediaWithFile;
      if (l2 is not null) {
        // Check if paths are different, then update L1's paths to match L2's paths
        if (l1.RelativePath != l2.RelativePath || l1.Filename != l2.Filename) {
          updatedParents.Add(l1);
          l1.RelativePath = l2.RelativePath;
          l1.Filename = l2.Filename;
        }
      }
    }

    // Only save changes to main media files at the end so we don't do it
    // twice in case of user error inside Remap
    using var repo = await caseContext.Repository.OpenReadWrite(CancellationToken.None);
    // Parents are written before children, both into the same read-write context, and the two are
    // committed together by the single CommitChanges call.
    await repo.Update(updatedParents.AsReadOnlyArray());
    await repo.Update(updated);
    await repo.CommitChanges();

    return CommandResult.Completed;
  }

  /// <summary>
  /// Multi-record path: the view model decides each record's new file and whether it must be copied
  /// first. A dialog result other than Yes cancels the whole command.
  /// </summary>
  private async Task<IReadOnlyArray<IL2MediaWithFile>> Remap(IReadOnlyArray<IMediaRecord> l2s, ICaseContext caseContext, IExecutionStatus status)
  {
    // Ask the user which media files they meant
    var vm = _remapFactory(caseContext);
    await vm.SetMediaRecords(l2s);
    if (await vm.ShowDialog() != DialogResult.Yes) throw new OperationCanceledException();

    var updated = new List<IL2MediaWithFile>();
    var mediaFiles = vm.RemappedFiles;

    // Copy files to case folder if needed, renaming as necessary
    var readyFiles = mediaFiles.ToReadOnly(f => f.Status == RemappedFileStatus.ReadyToCopy);
    if (readyFiles.Any()) {
      int i = -1;
      foreach (var file in readyFiles) {
        i++;
        var source = file.CopyFromPath;
        var dest = this.CommandContext.FileManager.PreparePath(file.Path);
        // Only files marked ReadyToCopy are copied. A destination that already exists is left as
        // it is, because File.Copy without overwrite would throw on an existing target.
        if (!File.Exists(dest)) {
          status.Message = $"Copying '{Path.GetFileName(dest)}'";
          File.Copy(source, dest);
          // Progress uses the zero-based index, so 4 copied files report 0, 1, 2 and 3 out of 4.
          status.SetPercentComplete(i, readyFiles.Count);
        }
      }
    }

    // Update the remapped paths
    foreach (var file in mediaFiles) {
      var record = file.Record;
      var caseFolder = caseContext.CasePaths.GetAbsoluteFolderPath(record.GetCaseFolder());
      // Every remapped file, copied or not, is stored relative to its record's case folder. A path
      // outside that folder is left out of the result, and its record keeps its old paths.
      // Example: if TryGetRelativePath yields Video\a.mp4, then RelativePath becomes Video and
      // Filename becomes a.mp4.
      if (this.CommandContext.FileManager.TryGetRelativePath(caseFolder, file.Path, out var relativePath)) {
        record.RelativePath = Path.GetDirectoryName(relativePath)!;
        record.Filename = Path.GetFileName(relativePath)!;
        updated.Add(record);
      }
    }

    return updated.AsReadOnlyArray();
  }

  /// <summary>
  /// Single-record path: the user picks a file, starting in the record's case folder, and a dialog
  /// cancel aborts. After ConfirmMediaFilename, a file outside the case folder is copied in, with
  /// any siblings the user accepts. A file already inside the folder just has the record's paths
  /// re-pointed.
  /// </summary>
  private async Task<IReadOnlyArray<IL2MediaWithFile>> Remap(IL2MediaWithFile l2, ICaseContext caseContext, IExecutionStatus status)
  {
    var record = l2;
    var originalFilename = record.Filename;
    var folder = caseContext.CasePaths.GetAbsoluteFolderPath(record.GetCaseFolder());

    // Get the file from the user
    var filter = this.CommandContext.FileManager.GetFileFilter(record);
    var title = $"Open '{originalFilename}'";
    var result = await this.CommandContext.NavigationService.ShowOpenFileDialog(filter, folder, title, false);
    if (!result.Result)
      throw new OperationCanceledException();
    // Only the first returned path is used.
    var mediaPath = result.Paths[0];

    var recordsToUpdate = new List<IL2MediaWithFile>();

    mediaPath = await ConfirmMediaFilename(record, mediaPath, caseContext);

    if (!this.CommandContext.FileManager.IsRelativePath(folder, mediaPath)) {
      // External file so check local folder also for otherfiles
      var copiedRecords = await CopyFilesToCaseFolder(record, mediaPath, caseContext, status);
      recordsToUpdate.AddRange(copiedRecords);
    }
    else {
      // Update records to these files alone
      var remapedRecords = await SetRecordPathsToExistingFilesInCaseFolder(record, mediaPath, caseContext);
      recordsToUpdate.AddRange(remapedRecords);
    }

    return recordsToUpdate.AsReadOnlyArray();
  }

  /// <summary>
  /// Returns the path to use for the record. The selection comes back unchanged when its name
  /// matches the record's filename (ignoring case) or when it lies inside the case folder.
  /// Otherwise the user is offered a same-named file already in the case folder, or a file in the
  /// chosen folder that carries the record's original name.
  /// </summary>
  private async Task<string> ConfirmMediaFilename(IL2MediaWithFile record, string selectedMediaPath, ICaseContext caseContext)
  {
    var l1 = record.Parent;
    if (l1 != null)
      await l1.LoadChildren(caseContext.Repository);

    var selectedFileName = Path.GetFileName(selectedMediaPath);
    if (selectedFileName.Equals(record.Filename, StringComparison.OrdinalIgnoreCase))
      return selectedMediaPath;

    var caseFolder = caseContext.CasePaths.GetAbsoluteFolderPath(record.GetCaseFolder());
    if (this.CommandContext.FileManager.TryGetRelativePath(caseFolder, selectedMediaPath, out var filepath))
      return selectedMediaPath;

    // They selected something different

    var caseFolderPath = caseContext.CasePaths.GetAbsoluteFolderPath(record.GetCaseFolder());
    var selectedFilename = Path.GetFileName(selectedMediaPath);
    var destinationPath = Path.Combine(caseFolderPath, selectedFilename);

    // Only Yes switches to the copy in the case folder; No or any other result keeps the chosen
    // file.
    if (this.CommandContext.FileManager.IsFile(destinationPath)) {
      // Confirm
      var confirmModal = $"A media file with the chosen filename already exists in the case folder:{Str.Nl2}{selectedFilename}{Str.Nl2}Do you want to use the one already in the case folder instead of the one you chose?";
      var msgBox = this.CommandContext.NavigationService.CreateMessageDialog()!;
      msgBox.Icon = MessageBoxIcon.Question;
      msgBox.ButtonOrder = MessageBoxButtonOrder.CancelNoYes;
      msgBox.Configure(confirmModal, "Confirm Selection", "Use File in Case Folder", "Use Chosen File");
      if (await msgBox.ShowDialog() == DialogResult.Yes) {
        return destinationPath;
      }
      else {
        return selectedMediaPath;
      }
    }
    else {
      var selectedFileFolder = Path.GetDirectoryName(selectedMediaPath);
      var originalPath = Path.Combine(selectedFileFolder!, record.Filename);

      // Example: the record is a.mp4 and the user picks D:\x\b.mp4. If D:\x\a.mp4 exists, the user
      // is asked which file to use; otherwise b.mp4 is used without a prompt.
      if (!File.Exists(originalPath)) {
        // New path doesn't match but original path doesn't exist, so proceed with user selected file name
        return selectedMediaPath;
      }

      var confirmModal = $"There is another media file in the same location whose filename matches the one that's missing.{Str.Nl2}" +
        $"File you chose: {selectedFileName}{Str.Nl}" +
        $"Matching file found: {record.Filename}{Str.Nl2}" +
        $"Do you want to use the file with the matching filename instead of the one you chose?";

      var msgBox = this.CommandContext.NavigationService.CreateMessageDialog()!;
      msgBox.Icon = MessageBoxIcon.Question;
      msgBox.ButtonOrder = MessageBoxButtonOrder.CancelNoYes;
      msgBox.Configure(confirmModal, "Confirm Selection", "Use Matching File", "Use Chosen File", "Cancel");
      var result = await msgBox.ShowDialog();
      // Unlike the prompt above, Cancel here aborts the command, while No falls through and keeps
      // the chosen file.
      if (result == DialogResult.Cancel) {
        throw new OperationCanceledException();
      }
      if (result == DialogResult.Yes) {
        // Use matching new path
        return originalPath;
      }
    }
    return selectedMediaPath;
  }

  /// <summary>
  /// Finds other L2 files under the same parent whose file is missing at its current location but
  /// whose filename exists in sourceFolder. These become candidates to remap together with the
  /// record. Returns an empty list when the record has no parent.
  /// </summary>
  private async Task<IReadOnlyList<IL2MediaWithFile>> FindExistingSiblings(IL2MediaWithFile record, string sourceFolder, ICaseContext caseContext)
  {

    var foundSiblings = new List<IL2MediaWithFile>();

    var l1 = record.Parent;
    if (l1 == null)
      return foundSiblings;
    await l1.LoadChildren(caseContext.Repository);
    foreach (var child in l1.Children.OfType<IL2MediaWithFile>()) {
      // Compared by AutoId so the record itself is never counted as its own sibling.
      if (child.AutoId == record.AutoId) continue;
      var absPath = child.GetAbsoluteFilePath();
      if (!this.CommandContext.FileManager.IsFile(absPath)) {
        var childFilename = child.Filename;
        if (File.Exists(Path.Combine(sourceFolder, childFilename))) {
          foundSiblings.Add(child);
        }
      }
    }
    return foundSiblings;
  }

  /// <summary>
  /// Used when the chosen file is already in the case folder. The record and any siblings found get
  /// their RelativePath set to the chosen file's folder, relative to the case folder. If the name
  /// differs from the record's (a case-sensitive comparison here), the record is renamed and no
  /// sibling search is done.
  /// </summary>
  private async Task<IReadOnlyList<IL2MediaWithFile>> SetRecordPathsToExistingFilesInCaseFolder(IL2MediaWithFile record, string existingPath, ICaseContext caseContext)
  {
    var mediaPath = existingPath;
    var sourceFolder = Path.GetDirectoryName(mediaPath);

    var destFolder = caseContext.CasePaths.GetAbsoluteFolderPath(record.GetCaseFolder());
    // This is only reached after IsRelativePath has succeeded for the file, so a failure here is
    // treated as an unexpected state.
    if (!this.CommandContext.FileManager.TryGetRelativePath(destFolder, sourceFolder!, out var relativePath)) {
      Guard.ThrowUnexpected(nameof(SetRecordPathsToExistingFilesInCaseFolder));
    }

    var foundSiblings = Array.Empty<IL2MediaWithFile>();

    var filename = Path.GetFileName(mediaPath);
    if (filename == record.Filename) {
      foundSiblings = (await FindExistingSiblings(record, sourceFolder!, caseContext)).ToArray();
    }
    else {
      record.Filename = filename;
    }

    // The record stays first in the list; siblings keep their own filenames and only have their
    // folder changed.
    var records = foundSiblings.Prepend(record).ToList();
    foreach (var child in records) {
      child.RelativePath = relativePath;
    }

    return records;
  }

  /// <summary>
  /// Used when the chosen file is outside the case folder. Copies it, plus any siblings the user
  /// accepts, into the root of the case folder, and returns all affected records with the record
  /// first.
  /// </summary>
  private async Task<IReadOnlyList<IL2MediaWithFile>> CopyFilesToCaseFolder(IL2MediaWithFile record, string sourcePath, ICaseContext caseContext, IExecutionStatus status)
  {
    var mediaPath = sourcePath;
    var destFolder = caseContext.CasePaths.GetAbsoluteFolderPath(record.GetCaseFolder());
    var sourceFolder = Path.GetDirectoryName(mediaPath);
    IReadOnlyList<IL2MediaWithFile> foundSiblings = Array.Empty<IL2MediaWithFile>();

    var filename = Path.GetFileName(mediaPath);
    var destPath = Path.Combine(destFolder, filename);
    // If the name is already taken in the case folder, the record gets the free name returned
    // here. The sibling search then runs only when that name still equals the record's filename.
    destPath = this.CommandContext.FileManager.GetFirstAvailableFilePath(destPath); // may have renamed
    filename = Path.GetFileName(destPath);
    if (filename == record.Filename) {
      // Only search for siblings if name matches
      var matchedSiblings = await FindExistingSiblings(record, sourceFolder!, caseContext);
      if (matchedSiblings.Count > 0) {
        var listFiles = $"Other associated media files were found in this location:{Str.Nl2}{matchedSiblings.Select(r => r.Filename).Join(Str.Nl, 3)}";
        listFiles += $"{Str.Nl2}Do you want to include files these as well?";
        // Confirm
        var msgBox = this.CommandContext.NavigationService.CreateMessageDialog()!;
        msgBox.Icon = MessageBoxIcon.Question;
        msgBox.ButtonOrder = MessageBoxButtonOrder.CancelNoYes;
        msgBox.Configure(listFiles, "Copy Media Files", "Yes, Include All", "Do Not Include");
        if (await msgBox.ShowDialog() == DialogResult.Yes) {
          foundSiblings = matchedSiblings;
        }
      }
    }

    // records, sources and targets share one order (the record first, then siblings sorted by
    // Filename), so index i refers to the same record in each list, and the copy loop relies on
    // this. Only the record's target name was checked for availability; sibling targets keep their
    // own names.
    var records = foundSiblings.OrderBy(c => c.Filename).Prepend(record).ToList();
    var sources = foundSiblings.OrderBy(c => c.Filename).Select(c => c.GetAbsoluteFilePath()).Select(c => Path.Combine(sourceFolder!, Path.GetFileName(c))).Prepend(Path.Combine(sourceFolder!, Path.GetFileName(mediaPath))).ToList();
    var targets = foundSiblings.OrderBy(c => c.Filename).Select(c => c.GetAbsoluteFilePath()).Select(c => Path.Combine(destFolder, Path.GetFileName(c))).Prepend(Path.Combine(destFolder, Path.GetFileName(filename))).ToList();
    var targetFilenames = targets.SelectToArray(p => Path.GetFileName(p));

    // Confirm
    var modalText = $"The following media files will be copied into the case folder:{Str.Nl2}{targetFilenames.Join(Str.Nl, 5)}";
    modalText += $"{Str.Nl2}Do you want to continue with copying the media files?";
    var msgBox2 = this.CommandContext.NavigationService.CreateMessageDialog()!;
    var title = $"Copy Media Files";
    msgBox2.Icon = MessageBoxIcon.Info;
    msgBox2.ButtonOrder = MessageBoxButtonOrder.CancelNoYes;
    msgBox2.Configure(modalText, title, "Continue", "Cancel");
    // Anything other than Continue cancels before any file is copied or any record is changed.
    if (await msgBox2.ShowDialog() != DialogResult.Yes) {
      throw new OperationCanceledException();
    }

    // These updates are changed in save unit of work so that an error on
    // another file will not save these changes
    record.Filename = filename;

    // Copy all found files and place copies in current case folder
    int index = -1;
    foreach (var sourceFile in sources) {
      index++;
      var copyDest = targets[index];
      var targetPath = this.CommandContext.FileManager.PreparePath(copyDest);
      // An empty RelativePath places a record in the case folder root. When a target already
      // exists, it is not copied over, and its record keeps its previous RelativePath but is still
      // returned.
      if (!File.Exists(targetPath)) {
        records[index].RelativePath = "";
        status.Message = $"Copying '{Path.GetFileName(targetPath)}'";
        File.Copy(sourceFile, targetPath);
        status.SetPercentComplete(index, sources.Count);
      }
    }

    return records;
  }
}
