using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface IPublishAsTextCommand : ICommand<IPublishCommandParameter> { }

/// <summary>
/// Publishes transcript text rather than video, either from a transcript viewer selection or from
/// designation scenes.
/// </summary>
[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IPublishAsTextCommand))]
public class PublishAsTextCommand : RecordCommandBase<IPublishCommandParameter>, IPublishAsTextCommand
{
    #region Construction

    public PublishAsTextCommand(ITranscriptToolkit transcriptToolkit, ICommandContext commandContext) : base(commandContext)
    {
        this.DisplayName = "Publish as Text Only";
        this.DisplayNameMultiLine = "Publish as Text Only";
        this.Category = CommandCategory.Presentation;
        this.TranscriptToolkit = transcriptToolkit;

        this.InvalidatesWhen.PresentationModeChanged = true;
    }

    #endregion


    protected ITranscriptToolkit TranscriptToolkit { get; }

    #region Interface Implementations

    //
    // RecordCommandBase
    //

    protected override bool CanExecuteOverride(IPublishCommandParameter? param, ICaseContext caseContext)
    {
        // Text publishing is never allowed where the plain publish command is refused, which
        // includes when already on air.
        if (!this.CommandContext.CommandManager.Commands.Presentation.Publish.CanExecute(param)) return false;

        // A focused transcript viewer decides alone; with no selection the command is disabled
        // even if records are selected.
        if (this.CommandContext.NavigationService.HotkeyFocusedViewModel is ITranscriptViewerViewModel viewer)
        {
            return viewer.TryGetSelection(out _, out _);
        }

        var records = GetRecords<IScriptRecord>(param, true, true);

        // Exactly one script counts, because execution reads only its children.
        if (records.Count == 1) return true;

        var scenes = GetRecords<ISceneRecord>(param, true, true)
            .Where(r => r.Attachment is Designation)
            .ToReadOnly();

        return scenes.Count > 0;
    }


    //
    // Command<T>
    //

    protected override async Task<CommandResult> ExecuteOverride(IPublishCommandParameter? param, ICaseContext caseContext, IExecutionStatus status)
    {
        // Get the relevant context objects
        var focusViewModel = this.CommandContext.NavigationService.HotkeyFocusedViewModel;
        var prez = this.CommandContext.NavigationService.Presentation;
        var settings = this.CommandContext.AppSettings.Presentation.TranscriptTextSettings;

        // Switch to presentation mode

        await this.CommandContext.CommandManager.Commands.Presentation.StartPresenting.Execute();


        if (focusViewModel is ITranscriptViewerViewModel transcriptViewer
            && transcriptViewer.TryGetSelection(out var lineViewModels, out var deposition))
        {
            // Checked before anything changes, so a refusal leaves the display untouched.
            if (!await prez.CanPublish(deposition)) return CommandResult.Cancelled;

            var change = await prez.PresentationContent.ShowTranscriptText(lineViewModels, settings);

            var depoId = lineViewModels[0].Deposition?.Id;
            string undoCaption;

            // The undo caption names the deposition only when every selected line belongs to the
            // same one; mixed selections get a generic caption.
            if (depoId != null && lineViewModels.All(l => l.Deposition?.Id == depoId))
            {
                undoCaption = $"Publish '{depoId}' from {lineViewModels[0].PageLine} as Text";
            }
            else
            {
                undoCaption = $"Publish transcript text from {lineViewModels[0].PageLine}";
            }

            prez.AddUndoAction(change, new UserAction(undoCaption));

            return CommandResult.Completed;
        }


        // If the media is a designation, show the transcript text

        var scripts = GetRecords<IScriptRecord>(param, true, true);
        IReadOnlyList<ISceneRecord> scenes;

        using (var repo = await caseContext.Repository.OpenRead())
        {
            if (scripts.Count == 1)
            {
                var children = await scripts[0].GetChildren(repo);
                // Children that are not scene records are dropped by the typed conversion.
                scenes = children.ToReadOnly<ISceneRecord>();
            }
            else
            {
                scenes = GetRecords<ISceneRecord>(param, true, true)
                    .Where(r => r.Attachment is Designation)
                    .ToReadOnly();
            }

            if (scenes.Count == 0) return CommandResult.Cancelled;

            // Replaces the selection with the auto-advance group of the first scene, so the
            // caption spans the group's first and last barcodes.
            scenes = await scenes[0].GetAutoAdvanceGroup(repo);
        }

        if (!await prez.CanPublish(scenes[0])) return CommandResult.Cancelled;

        string undo;

        // For example, a group from gives "Publish 'A-1' to 'A-4' as Text".
        if (scenes.Count == 1) undo = $"Publish '{scenes[0].Barcode}' as Text";
        else                   undo = $"Publish '{scenes[0].Barcode}' to '{scenes[^1].Barcode}' as Text";

        var change2 = await prez.PresentationContent.ShowTranscriptText(scenes, settings);

        prez.AddUndoAction(change2, new UserAction(undo));

        return CommandResult.Completed;
    }

    #endregion
}
