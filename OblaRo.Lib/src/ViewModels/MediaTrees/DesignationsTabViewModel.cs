/*
 * Runs the designation-script tab and pairs it with the designations sidebar through its second
 * type argument and GetSidebarCommand. The constructor registers four local filters. Adding
 * creates a record directly, without the sidebar's follow-up tree insertion.
 * ImportDesignationsCommandParameter fixes the import format to designation scripts.
 */
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO.Import;
using OblaRo.Models;

namespace OblaRo.ViewModels.MediaTrees
{
    [ ServiceRegistration( ServiceInstanceScope.InstancePerDependency, typeof( IDesignationsTabViewModel ) ) ]
    public class DesignationsTabViewModel : MediaTabViewModelBase<DesignationScript, IDesignationsSidebarViewModel>, IDesignationsTabViewModel
    {
        public DesignationsTabViewModel( IMediaTreeContext<DesignationScript> mediaTreeContext )
            : base( mediaTreeContext )
        {
            // Except for the first, every filter passes DesignationScene as its second argument.
            // Only the linked-pages and linked-annotations filters also set the third argument to
            // true.
            this.LocalFilters.AddRange( new[]
            {
                Option.Create( "Designation Lists", new RecordSearchFilter( MediaType.DesignationScript, null, null, null, null, null ), false ),
                Option.Create( "Designations", new RecordSearchFilter( MediaType.Designation, MediaType.DesignationScene, null, null, null, null ), false ),
                Option.Create( "Linked Pages", new RecordSearchFilter( MediaType.Page, MediaType.DesignationScene, true, null, null, null ), false ),
                Option.Create( "Linked Annotations", new RecordSearchFilter( MediaType.Treatment, MediaType.DesignationScene, true, null, null, null ), false )
            }.AsReadOnlyArray() );
        }

        /// <summary>
        /// The parameter is created once per instance, so every use of it sees the same object with
        /// the same format.
        /// </summary>
        public ImportCommandParameter ImportDesignationsCommandParameter { get; } = new ImportCommandParameter() { Format = ImportFormat.DesignationScripts };

        /// <inheritdoc />
        protected override Task OnAdd()
        {
            // This uses the same name and code as the sidebar's add, but does not insert the
            // record into a tree afterwards.
            return this.AddRecord( "New Designation List", "DL1" );
        }

        /// <inheritdoc />
        protected override ICommand<IShowMediaSidebarViewCommandParameter>? GetSidebarCommand()
        {
            return this.Commands.ShowDesignationsSidebar;
        }
    }
}
