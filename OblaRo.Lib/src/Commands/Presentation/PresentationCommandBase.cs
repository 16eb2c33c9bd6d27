/*
 * Base for case-scoped presentation commands without a parameter. The constructor files the
 * command under the Media category and asks for re-evaluation when the record selection changes.
 * The protected helpers forward to PresentationCommandHelper. They are static, so they rely only
 * on their arguments, except TryGetPresentationViewModel, which uses the command context to reach
 * the hotkey-focused view model.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.ViewModels.Presentation;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands.Presentation;

public abstract class PresentationCommandBase : CaseScopedCommand
{
	protected PresentationCommandBase( ICommandContext commandContext )
		: base( commandContext )
	{
		Initialize();
	}

	private void Initialize()
	{
		Category = CommandCategory.Media;
		InvalidatesWhen.RecordSelectionChanged = true;
	}

	protected bool TryGetPresentationViewModel(
		[ NotNullWhen( true ) ] out IPresentationViewModel? viewModel )
	{
		return PresentationCommandHelper.TryGetPresentationViewModel( out viewModel, CommandContext );
	}

	protected static Task<CanvasChange> ShowMedia( IMediaRecord? record, IPresentationViewModel? viewModel )
	{
		// Shows the media bar only when the target is a viewer view model.
		return ShowMedia( record, viewModel, viewModel is IViewerViewModel );
	}

	protected static Task<CanvasChange> ShowMedia( IMediaRecord? record, IPresentationViewModel? viewModel, bool showInMediaBar )
	{
		return PresentationCommandHelper.ShowMedia( record, viewModel, showInMediaBar );
	}

	protected static MediaRecordSet GetActiveMediaRecord( IPresentationViewModel? viewModel )
	{
		return PresentationCommandHelper.GetActiveMediaRecord( viewModel );
	}
}
