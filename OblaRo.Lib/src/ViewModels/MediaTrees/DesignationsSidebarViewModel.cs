/*
 * Runs the designation-script sidebar. Adding is allowed, but drops onto the tree root are not.
 * Adding creates a record and, when neither ShowAllRecords nor AutoLoad is set, places the new
 * record into the tree itself. That placement runs under a token from the shared LoadOp, and
 * cancellation is swallowed, so the record stays created even if it is never shown.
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
        new[] { typeof( IDesignationsSidebarViewModel ), typeof( DesignationsSidebarViewModel ) } ) ]
    public class DesignationsSidebarViewModel : MediaSidebarViewModelBase<DesignationScript>, IDesignationsSidebarViewModel
    {
        #region Constructors

        public DesignationsSidebarViewModel( IMediaTreeContext<DesignationScript> context )
            : base( context )
        {
            this.TreeRoot.IsDropAllowedInRoot = false;
            this.CanAdd = true;
            this.AddCaption = "New Designation List...";
        }

        #endregion

        #region Methods

        /// <inheritdoc />
        protected override async Task OnAdd()
        {
            // The name and short code are fixed, so each new list starts as "New Designation List"
            // with code DL1.
            var newRecord = await this.AddRecord( "New Designation List", "DL1" );

            // A null result means no record was made, and the tree is left as it is.
            if( newRecord != null && !this.ShowAllRecords && !this.AutoLoad )
            {
                try
                {
                    using( var token = this.ViewModelContext.LoadOp.CreateToken() )
                    {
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
