/*
 * Runs the media-script sidebar. Adding is allowed, but drops onto the tree root are not. A new
 * script is created and, when neither ShowAllRecords nor AutoLoad is set, added to the tree under
 * a token from the shared LoadOp. Cancellation of that token is swallowed, so the record stays
 * created even if it is never shown.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.ViewModels.MediaTrees
{
    [ ServiceRegistration( ServiceInstanceScope.InstancePerDependency,
        new[] { typeof( IMediaScriptsSidebarViewModel ), typeof( MediaScriptsSidebarViewModel ) } ) ]
    public class MediaScriptsSidebarViewModel : MediaSidebarViewModelBase<MediaScript>, IMediaScriptsSidebarViewModel
    {
        #region Constructors

        public MediaScriptsSidebarViewModel( IMediaTreeContext<MediaScript> context )
            : base( context )
        {
            this.TreeRoot.IsDropAllowedInRoot = false;
            this.CanAdd = true;
            this.AddCaption = "New Media Script...";
        }

        #endregion

        #region Methods

        /// <inheritdoc />
        protected override async Task OnAdd()
        {
            // Every new script starts as "New Media Script" with code MS1.
            var newRecord = await this.AddRecord( "New Media Script", "MS1" );

            // A null record skips insertion. The tree is also left alone when either
            // ShowAllRecords or AutoLoad is set.
            if( newRecord != null && !this.ShowAllRecords && !this.AutoLoad )
            {
                try
                {
                    using( var token = this.ViewModelContext.LoadOp.CreateToken() )
                    {
                        // The single record is wrapped in an array so it goes through the same
                        // TryAddItems path used for batches.
                        await token.Run( newRecord.AsReadOnlyArrayOf(), ( r, s ) => this.TreeItems.TryAddItems( r ) );
                    }
                }
                catch( OperationCanceledException )
                {
                }
            }
        }

        #endregion
    }
}
