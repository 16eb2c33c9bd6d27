/*
 * Rotates the page or audiovisual segment behind the active media by the angle a subclass computes
 * in GetRotation. The new angle is written to both the record's attributes and the displayed
 * brush, and the record is saved. The change is registered with the view model's undo service as a
 * Do/Undo pair that share the captured old and new angles. A page that already has children, shown
 * by a drawing with none, asks for confirmation first, unless the user chose to continue for that
 * document.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;
using OblaRo.ViewModels;

namespace OblaRo.Commands.Presentation;

public abstract class MediaRotateCommandBase( ICommandContext commandContext ) : MediaCommandBase( commandContext )
{
	/// <summary>
	/// Static and keyed by the page's L1Id, so an 'Always for this Document' choice is shared by
	/// every instance of every subclass.
	/// </summary>
	private static readonly IndexedList<int> _alwaysContinueForDocumentPrimaryKeys = new();
	
	protected abstract float GetRotation( float currentDegreesClockwise, MediaDrawing media, IPresentationViewModel viewModel );

	protected override async Task Update( MediaDrawing media, IPresentationViewModel viewModel, ICaseContext caseContext )
	{
		var brush = media.GetFill() as MediaBrush;
		var page = media.RecordSet.MediaSourceRecord as Page;
		var segment = media.RecordSet.MediaSourceRecord as AudiovisualSegment;

		if ( brush == null || page == null && segment == null )
		{
			CommandContext.Messenger.Notify( "Nothing to rotate." );
			return;
		}

		// A Yes result records the page's L1Id so that later rotations in that document skip this
		// prompt; Cancel stops before anything is changed.
		if ( page != null && media.ChildCount == 0 && page.ChildCount > 0
		     && !_alwaysContinueForDocumentPrimaryKeys.Contains( page.L1Id ) )
		{
			var dialogConfig = MessageBox.Create( "This page has already been treated." + Str.Nl2
				+ $"Do you want to continue rotating?", DisplayName,
				"Always for this Document", "Yes, Continue", "No, Cancel",
				MessageBoxIcon.Question, MessageBoxButtonOrder.CancelNoYes );

			var result = await CommandContext.NavigationService.CreateMessageDialog( dialogConfig ).ShowDialog();

			if ( result == DialogResult.Cancel )
			{
				CommandContext.Messenger.Notify( $"Canceled rotating {page.GetLabel()}." );
				return;
			}

			if ( result == DialogResult.Yes )
			{
				_alwaysContinueForDocumentPrimaryKeys.Add( page.L1Id );
			}
		}

		if ( ( (IL2Media?) page ?? segment ) is not { } record )
			return;

		var opts = (IAnnotateableAttributes?) page?.GetAttributes() ?? segment?.GetAttributes();

		var oldRotation = opts.RotationDegrees;
		var newRotation = GetRotation( oldRotation, media, viewModel );

		// Do and Undo each take their own hold on the case; if TryHold fails, nothing is changed
		// or saved.
		async Task Do()
		{
			if ( !CommandContext.Case.TryHold( out var context ) )
				return;

			using ( context )
			{
				opts.RotationDegrees = newRotation;
				brush.Rotation = newRotation;

				await context.Repository.Write( Save );
			}
		}

		async Task Undo()
		{
			if ( !CommandContext.Case.TryHold( out var context ) )
				return;

			using ( context )
			{
				opts.RotationDegrees = oldRotation;
				brush.Rotation = oldRotation;

				await context.Repository.Write( Save );
			}
		}

		viewModel.UndoService.AddAction( new UndoRedoDelegates( Undo, Do, new UserAction( this ) ) );
		await Do();

		// Example: an old angle of 90 and a new angle of 85 give a delta of -5.
		var delta = newRotation - oldRotation;

		CommandContext.Messenger.Notify( $"Rotated {record.GetLabel()} by {"degree".ToQuantity( delta )}." );

		Task Save( IRepositoryReadWriteContext w )
		{
			return w.Save( record );
		}
	}
}
