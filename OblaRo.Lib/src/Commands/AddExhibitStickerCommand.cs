/*
 * Shows a dialog for adding, editing or removing exhibit stickers on the selected documents. The
 * starting sticker settings come from the case when they have fields, otherwise from the first
 * configured template. Each document gets a placement that uses its own existing sticker settings,
 * or a clone of those starting settings if it has none. Cancel leaves everything unchanged. No
 * removes stickers. Any other result saves the dialog's settings as the case default and stamps
 * the stickers. Afterwards the records previously shown in the viewer and presentation panes are
 * shown again.
 */
using OblaRo.Data;
using System.Linq;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Commands;

public interface IAddExhibitStickerCommand : ICommand<IRecordCommandParameter> { }

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IAddExhibitStickerCommand))]
public class AddExhibitStickerCommand : RecordCommandBase<IRecordCommandParameter>, IAddExhibitStickerCommand
{
    private readonly Func<ICaseContext, IExhibitStickerViewModel> _addExhibitStickerFactory;
    private readonly IImageStamper _stamper;
    private readonly ITextMetricsProvider _textMetricsProvider;

    public AddExhibitStickerCommand(Func<ICaseContext, IExhibitStickerViewModel> addExhibitStickerFactory, IImageStamper imageStamperService, ITextMetricsProvider textMetricsProvider, ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Add/Edit Exhibit Stickers";
        IsLongRunning = true;
        _textMetricsProvider = textMetricsProvider;
        _addExhibitStickerFactory = addExhibitStickerFactory;
        _stamper = imageStamperService;
    }

    /// <summary>
    /// Always allowed, regardless of which records are selected.
    /// </summary>
    protected override bool CanExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext)
    {
        return true;
    }

    protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter parameter, ICaseContext caseContext, IExecutionStatus status)
    {
        var records = GetRecords<Document>(parameter);

        var vm = _addExhibitStickerFactory.Invoke(caseContext);

        // If neither the case settings nor a template applies, the defaults of a new
        // ExhibitStickerSettings are used. Both the starting copy and the dialog's custom template
        // receive the same values.
        var initialSettings = new ExhibitStickerSettings();
        var currentSettings = caseContext.CaseProperties.Settings.ExhibitStickerSettings;
        if (currentSettings.Fields.Count > 0) // use existing settings for case
        {
            currentSettings.CopyTo(initialSettings);
            currentSettings.CopyTo(vm.CustomTemplateSettings);
        }
        else if (CommandContext.AppSettings.ImageStamper.ExhibitStickerTemplates.FirstOrDefault()?.Value is { } template)
        {
            template.CopyTo(initialSettings);
            template.CopyTo(vm.CustomTemplateSettings);
        }

        var hasAnyExistingStickers = false;
        var hasAnyAttachmentsWithStickers = false;
        foreach (var document in records)
        {
            // A non-null result means the document already carries a sticker, and its settings are
            // kept for that placement.
            var existingSettings = await _stamper.GetExhibitStickerSettings(document);
            ExhibitStickerSettings settings;
            if (existingSettings is not null)
            {
                hasAnyExistingStickers = true;
                settings = existingSettings;
            }
            else
            {
                // Set only for documents without a sticker whose L1 media is a non-PDF Document.
                // Any such document disables delete-all below.
                if (document.FindL1Media() is Document { IsPdf: false })
                    hasAnyAttachmentsWithStickers = true;
                // all settings are the same, create sticker from current displayed settings
                settings = (ExhibitStickerSettings)initialSettings.Clone(true);
            }
            // The current placement count serves as the index, so the first document gets 0, the
            // second 1, and so on.
            var sticker = new ExhibitStickerPlacement(document, settings, caseContext.CaseName, vm.Placements.Count, _textMetricsProvider);
            vm.Placements.Add(sticker);
        }
        // Delete-all is offered only when at least one sticker exists and no document met the
        // non-PDF condition above.
        vm.CanDeleteAllStickers = hasAnyExistingStickers && !hasAnyAttachmentsWithStickers;
        // Every apply-to-all toggle starts switched off, so edits affect only the selected
        // placement until the user opts in.
        vm.AreFieldsApplyToAll = false;
        vm.IsSelectedColorApplyToAll = false;
        vm.IsStrokeThicknessApplyToAll = false;
        vm.IsScaleApplyToAll = false;
        vm.IsCornerRadiusApplyToAll = false;

        // Captured before the dialog so the same records can be shown again in each pane after
        // stickers are added or removed.
        var leftMedia = CommandContext.NavigationService.Presentation.ViewerContent.DescendantMediaDrawings.FirstOrDefault()?.RecordSet.ReferringRecord;
        var rightMedia = CommandContext.NavigationService.Presentation.PresentationContent.DescendantMediaDrawings.FirstOrDefault()?.RecordSet.ReferringRecord;

        var result = await vm.ShowDialog();
        if (result == DialogResult.Cancel)
            return CommandResult.Cancelled;

        var stamperSettings = CommandContext.AppSettings.ImageStamper;
        if (result == DialogResult.No)
        {
            await RemoveStickers(vm.Placements, stamperSettings, status);
        }
        else
        {
            // The dialog's settings become the case default. The next run then finds Fields
            // populated and starts from them instead of a template.
            vm.GetStickerSettings().CopyTo(caseContext.CaseProperties.Settings.ExhibitStickerSettings);
            // save overall case defaults
            await caseContext.Repository.Write(w => w.Save(caseContext.CaseProperties));

            await AddStickers(vm.Placements, stamperSettings, status);
        }

        if (leftMedia is not null)
            await CommandContext.NavigationService.Presentation.ViewerContent.ShowMedia(leftMedia);
        if (rightMedia is not null)
            await CommandContext.NavigationService.Presentation.PresentationContent.ShowMedia(rightMedia);

        return CommandResult.Completed;
    }

    private Task AddStickers(IReadOnlyList<ExhibitStickerPlacement> stickers, ImageStamperSettings settings, IExecutionStatus status)
    {
        return _stamper.AddExhibitStickers(stickers, settings, status);
    }

    private async Task RemoveStickers(IReadOnlyList<ExhibitStickerPlacement> stickers, ImageStamperSettings settings, IExecutionStatus status)
    {
        // Progress is split evenly: with 4 stickers each removal adds 0.25.
        var each = 1f / stickers.Count;
        foreach (var sticker in stickers)
        {
            await _stamper.RemoveExhibitSticker(sticker.Document, settings, status.CancellationToken);
            status.PercentComplete += each;
        }
    }
}
