/*
 * Generic counterpart of the non-generic PresentationCommandBase for commands that take a
 * class-typed parameter. It files the command under Media, asks for re-evaluation on selection
 * change, and forwards view-model lookup, media display and active-record queries to
 * PresentationCommandHelper. Here the helpers are instance methods. It also adds scrolling-text
 * support that publishes a range of scenes as transcript text with an undo entry.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public abstract class PresentationCommandBase<TParameter> : CaseScopedCommand<TParameter>
	where TParameter : class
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

	/// <summary>
	/// A parameter that is itself a presentation view model is used directly; any other non-null
	/// parameter yields false instead of falling back to the hotkey-focused view model.
	/// </summary>
	protected bool TryGetPresentationViewModel(
		[ NotNullWhen( true ) ] out IPresentationViewModel? viewModel,
		TParameter? param )
	{
		return PresentationCommandHelper.TryGetPresentationViewModel( out viewModel, param, CommandContext );
	}

	protected Task<CanvasChange> ShowMedia( IMediaRecord? record, IPresentationViewModel? viewModel )
	{
		// Shows the media bar only for viewer view models; callers can choose explicitly with the
		// other overload.
		return ShowMedia( record, viewModel, viewModel is IViewerViewModel );
	}

	protected Task<CanvasChange> ShowMedia( IMediaRecord? record, IPresentationViewModel? viewModel, bool showInMediaBar )
	{
		return PresentationCommandHelper.ShowMedia( record, viewModel, showInMediaBar );
	}

	protected MediaRecordSet GetActiveMediaRecord( IPresentationViewModel? viewModel )
	{
		return PresentationCommandHelper.GetActiveMediaRecord( viewModel );
	}
	
	protected bool TryGetScrollingTextScenes( IPresentationViewModel? viewModel,
		[ NotNullWhen( true ) ] out IScriptRecord? script,
		[ NotNullWhen( true ) ] out IReadOnlyArray<ISceneRecord>? scenes,
		out ISceneRecord? previousScene, out ISceneRecord? nextScene )
	{
		return PresentationCommandHelper.TryGetScrollingTextScenes( viewModel, out script, out scenes, out previousScene, out nextScene );
	}

	protected async Task PublishScrollingText( IReadOnlyList<ISceneRecord> scenes )
	{
		// Scenes must hold at least one item, because scenes[0] is read. Example: scenes A, B, C
		// give the caption Publish 'A' to 'C' as Text.
		var undoCaption = scenes.Count == 1
			? $"Publish '{scenes[ 0 ].Barcode}' as Text"
			: $"Publish '{scenes[ 0 ].Barcode}' to '{scenes[ ^1 ].Barcode}' as Text";

		var prez = CommandContext.NavigationService.Presentation;

		var transcriptTextSettings = CommandContext.AppSettings.Presentation.TranscriptTextSettings;
		var change = await prez.PresentationContent.ShowTranscriptText( scenes, transcriptTextSettings, null );

		prez.AddUndoAction( change, new UserAction( undoCaption ) );
	}
}
