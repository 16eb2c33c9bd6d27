/*
 * A base for presentation commands whose parameter is a presentation view model. It re-checks
 * availability whenever the active media changes. It refuses to run when no view model is given or
 * its content is blanked. It resolves target records from that view model before falling back to
 * the base lookup. Records come first from the current scene of a script canvas, or that scene's
 * attachment, and then from the content's active media record.
 */
using OblaRo.Collections;
using OblaRo.Drawing.Animation;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public abstract class PresentationViewModelCommandBase : PresentationCommandBase<IPresentationViewModel>
{
    protected PresentationViewModelCommandBase(ICommandContext commandContext) : base(commandContext)
    {
        this.InvalidatesWhen.ActiveMediaChanged = true;
    }

    protected override bool CanExecuteOverride(IPresentationViewModel? parameter, ICaseContext caseContext)
    {
        // A null parameter makes the null-conditional yield null, and null != false is true, so a
        // missing view model is rejected just like blanked content.
        if (parameter?.Content.IsBlanked() != false) return false;

        return base.CanExecuteOverride(parameter, caseContext);
    }

    protected override bool TryPrepareParameter(ref IPresentationViewModel? viewModel)
    {
        return this.TryGetPresentationViewModel(out viewModel, viewModel);
    }

    protected override IReadOnlyArray<TRecord> GetRecords<TRecord>
    (
        object? parameter,
        bool getAttachmentsIfPossible,
        bool fallbackToMediaBarSelection,
        out bool? isInNotebookTree
    )
        where TRecord : class
    {
        isInNotebookTree = null;

        if (parameter is IPresentationViewModel p)
        {
            if (p.ActiveCanvas is ScriptCanvas canvas
                && canvas.CurrentScene?.Record is TRecord sceneRecord)
            {
                if (getAttachmentsIfPossible)
                {
                    // The attachment replaces the scene record only when it also matches TRecord
                    // and is not a Designation; otherwise the scene record itself is returned.
                    if (sceneRecord is IRecordWithAttachment withAttachment
                        && withAttachment.Attachment is TRecord attachment
                        && attachment is not Designation)
                    {
                        return attachment.AsReadOnlyArrayOf();
                    }
                }

                return sceneRecord.AsReadOnlyArrayOf();
            }

            // This is reached only when no script canvas shows a matching scene record.
            if (p.Content.ActiveRecordSet.MediaRecord is TRecord mediaRecord)
            {
                return mediaRecord.AsReadOnlyArrayOf();
            }
        }

        // This is reached only when neither lookup matched, and isInNotebookTree then takes
        // whatever the base sets instead of the null above.
        return base.GetRecords<TRecord>(parameter, getAttachmentsIfPossible, fallbackToMediaBarSelection, out isInNotebookTree);
    }
}
