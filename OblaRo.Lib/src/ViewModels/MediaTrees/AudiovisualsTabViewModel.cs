/*
 * Shows audiovisual records in a media tree tab. The constructor registers three local search
 * filters, each keyed only on a media type. Adding opens the file browser at the open case's
 * audiovisuals folder instead of creating a record here.
 */
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.ViewModels.MediaTrees
{
    /// <summary>
    /// A view model that manages interactions with media trees.
    /// </summary>
    [ServiceRegistration( ServiceInstanceScope.InstancePerDependency, typeof( IAudiovisualsTabViewModel ) )]
    public sealed class AudiovisualsTabViewModel : MediaTabViewModelBase<Audiovisual>, IAudiovisualsTabViewModel
    {
        #region Constructors

        public AudiovisualsTabViewModel( IMediaTreeContext<Audiovisual> context )
            : base( context )
        {
            // Each option pairs a caption with a filter that sets only the first argument, the
            // media type. All three options pass the same false flag to Option.Create.
            this.LocalFilters.AddRange( new []
            {
                Option.Create( "Audiovisuals", new RecordSearchFilter( MediaType.Audiovisual, null, null, null, null, null ), false ),
                Option.Create( "AV Segments", new RecordSearchFilter( MediaType.AudiovisualSegment, null, null, null, null, null ), false ),
                Option.Create( "AV Clips", new RecordSearchFilter( MediaType.Clip, null, null, null, null, null ), false )
            }.AsReadOnlyArray() );
        }

        #endregion

        #region Methods

        /// <inheritdoc />
        protected override Task OnAdd()
        {
            // When no case can be held, adding does nothing and the returned task is already
            // complete.
            if( !this.ViewModelContext.Case.TryHold( out var caseContext ) )
            {
                return Task.CompletedTask;
            }

            using( caseContext )
            {
                // The file browser starts in the current case's audiovisuals folder, and the
                // command's own task is handed back to the caller.
                return this.Commands.ShowFileBrowser.Execute( caseContext.CasePaths.AudiovisualsFolder );
            }
        }

        #endregion
    }
}
