/*
 * CanExecuteOverride and ExecuteOverride share TryGetPath, which turns the parameter into a path.
 * A string is used directly. A record is resolved while a hold on the current case is kept. The
 * display name follows the platform's file manager name and is refreshed whenever the system info
 * reports that name changing.
 */
using OblaRo.Threading;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using System.ComponentModel;

namespace OblaRo.Commands;

public interface IOpenInFilesystemCommand : ICommand<object> { }

/// <summary>
/// Opens the given path or record in the system file manager.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IOpenInFilesystemCommand))]
public class OpenInFilesystemCommand : Command<object>, IOpenInFilesystemCommand
{
    public OpenInFilesystemCommand(ISystemInfo system, IFileManager fileManager, ICommandContext commandContext)
        : base(commandContext)
    {
        FileManager = fileManager;
        SystemInfo = system;
        SystemInfo.PropertyChanged += HandleSystemPropertyChanged;

        RefreshDisplayName();
        // No valid license is required to run this command.
        ExecutionRequires.ValidLicense = false;
        InvalidatesWhen.RecordSelectionChanged = true;
    }

    private IFileManager FileManager { get; }

    private ISystemInfo SystemInfo { get; }

    protected override bool CanExecuteOverride(object param)
    {
        return TryGetPath(param, out _);
    }

    protected override Task<CommandResult> ExecuteOverride(object param, IExecutionStatus status)
    {
        if (TryGetPath(param, out string path))
        {
            FileManager.OpenInShell(path);
        }

        return Task.FromResult(CommandResult.Completed);
    }

    private bool TryGetPath(object param, out string path)
    {
        if (param is string val)
        {
            // A string is accepted as-is, without checking that it exists.
            path = val;
            return true;
        }

        path = null;

        // Records can only be resolved while a case is held; with no open case the command is
        // disabled. The using block releases the hold.
        if (!CommandContext.Case.TryHold(out ICaseContext caseContext))
        {
            return false;
        }

        using (caseContext)
        {
            // A record with an attachment is resolved through the attachment instead.
            if (param is IRecordWithAttachment recWithAttachment && recWithAttachment.Attachment != null)
            {
                param = recWithAttachment.Attachment;
            }

            switch (param)
            {
                // Cases are tried in order, so native notebooks and depositions get their own
                // rules before the general file and IHasPath cases.
                case Notebook { IsNative: true }:
                    path = ((Notebook)param).GetAbsoluteNativeFilePath();
                    break;

                case Deposition dep:
                    path = dep.Transcript.GetAbsoluteFilePath();
                    break;

                case IMediaRecordWithFile p:
                    path = p.GetAbsoluteFilePath();
                    break;

                case IEnumerable<IRecord> { } items:
                    // A collection resolves to the path of its first item through a recursive
                    // call; only the path is kept, and existence is checked below.
                    _ = TryGetPath(items.FirstOrDefault(), out path);
                    break;

                case IHasPath { } provider:
                    path = provider.Path;
                    break;
            }

            // A path that is neither a file nor a folder still counts when its parent folder
            // exists. For example, a missing file inside an existing folder makes the command
            // available.
            if (!CommandContext.FileManager.IsFile(path) && !CommandContext.FileManager.IsFolder(path))
            {
                var folder = Path.GetDirectoryName(path);
                return CommandContext.FileManager.IsFolder(folder);
            }

            return CommandContext.FileManager.IsFile(path) || CommandContext.FileManager.IsFolder(path);
        }
    }

    private void RefreshDisplayName()
    {
        // The label uses the platform's name for its file manager.
        DisplayName = "Show in " + SystemInfo.FileManagerName;
    }

    private void HandleSystemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ISystemInfo.FileManagerName))
        {
            RefreshDisplayName();
        }
    }
}
