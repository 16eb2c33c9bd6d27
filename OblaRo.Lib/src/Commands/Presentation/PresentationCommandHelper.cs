/*
 * Stateless helpers that presentation commands share to find their target view model, work out the
 * active media record, locate the scenes behind a scrolling-text display and show a media record.
 * Methods that take a view model accept null and then return an empty, false or None result.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.ViewModels.Presentation;
using ICommandContext = OblaRo.Services.ICommandContext;

namespace OblaRo.Commands.Presentation;

public static class PresentationCommandHelper
{
	public static MediaRecordSet GetActiveMediaRecord( IPresentationViewModel? viewModel )
	{
		// With exactly one descendant media record that record wins; otherwise the active media is
		// used.
		var descendantRecords = viewModel?.Content?.DescendantMediaRecords ?? ReadOnlyArray<MediaRecordSet>.Empty;

		var record = descendantRecords.Count == 1
			? descendantRecords[ 0 ]
			: viewModel?.Content?.ActivePane?.ActiveMedia?.RecordSet ?? MediaRecordSet.Empty;

		// When a script canvas has a current scene, the record is rebuilt so that its scene
		// matches; a record lacking a media, referring or source record keeps its old scene.
		var scene = ( viewModel?.Content?.ActiveCanvas as ScriptCanvas )?.CurrentScene?.Record as ISceneRecord;

		if ( scene == null )
			return record;

		if ( record.SceneRecord != scene )
		{
			if ( record.MediaRecord is { } mediaRecord
			     && record.ReferringRecord is { } referringRecord
			     && record.MediaSourceRecord is { } sourceRecord )
			{
				record = new MediaRecordSet( mediaRecord, referringRecord, sourceRecord, scene );
			}
		}

		return record;
	}

	public static bool TryGetScrollingTextScenes( IPresentationViewModel? viewModel,
		[ NotNullWhen( true ) ] out IScriptRecord? script,
		[ NotNullWhen( true ) ] out IReadOnlyArray<ISceneRecord>? scenes,
		out ISceneRecord? previousScene, out ISceneRecord? nextScene )
	{
		scenes = null;
		script = null;
		nextScene = null;
		previousScene = null;

		var activePaneDrawings = viewModel?.Content?.ActivePane?.Children.ReadOnly;

		// Only a pane holding exactly one drawing, a scrolling text with at least one range,
		// qualifies.
		if ( activePaneDrawings is not { Count: 1 }
			 || activePaneDrawings[ 0 ] is not ScrollingTextDrawing scrollingTextDrawing
			 || scrollingTextDrawing.Ranges.Count == 0 )
		{
			return false;
		}

		var firstScene = scrollingTextDrawing.Ranges.FirstOrDefault()?.Scene;
		var lastScene = scrollingTextDrawing.Ranges.LastOrDefault()?.Scene;

		script = firstScene?.Parent;

		// The first and last ranges must share a parent script, so ranges spanning two scripts
		// yield false.
		if ( script == null || script != lastScene?.Parent )
		{
			return false;
		}

		var sceneRecords = script.Children.ReadOnly.ToReadOnlyWhereOfType<ISceneRecord>();
		var firstSceneIndex = sceneRecords.IndexOf( firstScene );
		var lastSceneIndex = sceneRecords.IndexOf( lastScene );

		if ( firstSceneIndex < 0 || lastSceneIndex < firstSceneIndex )
		{
			return false;
		}

		var count = lastSceneIndex - firstSceneIndex + 1;
		scenes = sceneRecords.Skip( firstSceneIndex ).Take( count ).ToReadOnly();

		if ( firstSceneIndex > 0 )
		{
			// Walks back from index first-2 while scenes auto-advance. The previous scene is the
			// one just after the first scene found without auto-advance, or index 0 if all of them
			// auto-advance. Example: first index 4, with scene 2 auto-advancing and scene 1 not,
			// gives scene 2.
			previousScene = sceneRecords[ 0 ];

			var last = sceneRecords[ firstSceneIndex - 1 ];

			foreach ( var sceneRecord in sceneRecords.Take( firstSceneIndex - 1 ).Reverse() )
			{
				if ( sceneRecord.Attributes?.IsAutoAdvance != true )
				{
					previousScene = last;
					break;
				}

				last = sceneRecord;
			}
		}

		// The next scene is simply the one after the range, with no auto-advance walk; it stays
		// null at the end of the script.
		if ( lastSceneIndex < sceneRecords.Count - 1)
		{
			nextScene = sceneRecords[ lastSceneIndex + 1 ];
		}

		return true;
	}

	public static async Task<CanvasChange> ShowMedia( IMediaRecord? record, IPresentationViewModel? viewModel, bool showInMediaBar )
	{
		if ( record == null || viewModel == null )
			return CanvasChange.None;

		// Display view models need publish permission first. A refusal throws
		// OperationCanceledException, and a permitted show sets HistoryIndex to -1.
		if ( viewModel is IPresentationDisplayViewModel )
		{
			if ( !await viewModel.ViewModelContext.CanPublish( record ) )
				throw new OperationCanceledException();

			viewModel.NavigationService.Presentation.HistoryIndex = -1;
		}

		// The show starts before the media-bar message is sent and is awaited last, so both
		// proceed together; the message itself is not awaited, and its faults go to HandleFaulted.
		var task = viewModel.Content.ShowMedia( record );

		if ( showInMediaBar )
		{
			var message = new ShowInMediaBarMessage( record );

			viewModel.ViewModelContext.AppMessenger.SendAsync( message )
				.HandleFaulted( LogAspect.Tasks_BackgroundOperation );
		}

		return await task;
	}

	public static bool TryGetPresentationViewModel(
		[ NotNullWhen( true ) ] out IPresentationViewModel? viewModel,
		ICommandContext commandContext )
	{
		return TryGetPresentationViewModel( out viewModel, null, commandContext );
	}

	public static bool TryGetPresentationViewModel(
		[ NotNullWhen( true ) ] out IPresentationViewModel? viewModel, object? param,
		ICommandContext commandContext )
	{
		if ( param is IPresentationViewModel vm )
		{
			viewModel = vm;
			return true;
		}

		// A non-null parameter of another type fails at once. Only a null parameter falls back to
		// the hotkey-focused view model, which must itself be a presentation view model.
		if ( param is not null
		     || commandContext.NavigationService.HotkeyFocusedViewModel is not IPresentationViewModel hkFocusVm )
		{
			viewModel = null;
			return false;
		}

		viewModel = hkFocusVm;
		return true;
	}
}
