/*
 * Copies every contextual annotation that has a parent, shifts each copy by (20, 20), adds it next
 * to the original and then selects the copies. CanExecute only checks whether any contextual item
 * is an IAnnotation, while execution works on items of the Annotation class. All the additions go
 * into one undo entry. A single copy gets an entry named after it; any other count is wrapped into
 * one combined change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Commands.Presentation;
using OblaRo.Services;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;


namespace OblaRo.Commands.Annotations;


public interface IDuplicateContextualCommand : ICommand<IPresentationViewModel> { }

[ServiceRegistration( ServiceInstanceScope.SingleInstance, typeof( IDuplicateContextualCommand ) )]
public class DuplicateContextualCommand : PresentationViewModelCommandBase, IDuplicateContextualCommand
{

	public DuplicateContextualCommand( ICommandContext commandContext) : base(commandContext)
	{
        DisplayName = "Duplicate Annotation";
	}


    protected override bool CanExecuteOverride( IPresentationViewModel viewModel, ICaseContext caseContext )
    {
        if( viewModel is null )
        {
            return false;
        }
        return viewModel.ContextualContent.ReadOnly.OfType<IAnnotation>().Any();
    }


    protected override async Task<CommandResult> ExecuteOverride( IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status )
    {
        // A null view model or no Annotation items returns Cancelled before anything is cloned.
        var contextualAnnotations = viewModel?.ContextualContent.ReadOnly.ToReadOnlyWhereOfType<Annotation>();
        if( contextualAnnotations is null || contextualAnnotations.Count == 0 )
        {
            return CommandResult.Cancelled;
        }
        var added = new List<Annotation>();
        var changes = new List<CanvasChange>();
        foreach( var annotation in contextualAnnotations )
        {
            // Items without a parent are skipped, because each copy is inserted into its
            // original's parent's Children.
            var parent = annotation?.Parent;
            if( parent is not null )
            {
                // A nonzero vector keeps the copy from lying exactly on top of its original.
                var offset = new Vector( 20.0f, 20.0f );
                // The copy gets a new id, but keeps its children and display name.
                var clone = (Annotation)annotation.Clone( assignNewId:true, doNotIncludeChildren:false, doNotIncludeMedia:false, deepCopy:true );
                // The move runs as a begin, translate, end interaction on the clone before it
                // joins the parent. Translate takes the offset by ref.
                var interaction = clone.BeginInteraction<MoveInteraction>( viewModel.CanvasContext );
                interaction.Translate( ref offset );
                interaction.End();
                added.Add( clone );
                parent.Children.Add( clone );
                // Each change is recorded after the clone is attached and pairs the clone with
                // null and its new parent. These changes are the only input to the undo entry.
                changes.Add( CanvasChange.Create( clone, null, parent ) );
            }
        }
        // With exactly one copy, for example of an annotation named "Arrow", the entry is labelled
        // "Duplicate Arrow". Any other count uses this command instead.
        if( changes.Count == 1 )
        {
            var action = new UserAction( "Duplicate " + added[ 0 ].DisplayName );
            viewModel.AddUndoAction( changes[ 0 ], action );
        }
        else
        {
            viewModel.AddUndoAction( CanvasChange.Create( changes ), this );
        }
        // The selection is set only after a 100 ms pause, and it is set to the list of new copies.
        await Task.Delay( 100 );
        viewModel.SelectedContent.SetItems( added.AsReadOnlyArray() );
        return CommandResult.Completed;
    }
}
