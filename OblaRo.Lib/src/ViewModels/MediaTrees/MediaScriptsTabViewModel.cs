/*
 * Sets up the media-scripts tab of a media tree. It adds eight named local search filters and
 * supplies the parameter its import command uses. It also fills in the base tab's add and sidebar
 * hooks, and the base class, given the injected tree context, drives the rest.
 */
using System.IO;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels.MediaTrees
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IMediaScriptsTabViewModel))]
    public class MediaScriptsTabViewModel : MediaTabViewModelBase<MediaScript, IMediaScriptsSidebarViewModel>, IMediaScriptsTabViewModel
    {
        /// <summary>
        /// The property is get-only, so every binding gets the same parameter object, whose Format
        /// starts as MediaScripts.
        /// </summary>
        public ImportCommandParameter ImportMediaScriptsCommandParameter { get; } = new ImportCommandParameter { Format = ImportFormat.MediaScripts };

        public MediaScriptsTabViewModel(IMediaTreeContext<MediaScript> context)
            : base(context)
        {
            // Each option pairs a label with a RecordSearchFilter. All but the first also set
            // sceneType to MediaScene, and the last two add isLinked: true to narrow Pages and
            // Annotations to linked records.
            LocalFilters.AddRange(ReadOnlyArray.AsReadOnlyArray(new[]
            {
                Option.Create("Media Scripts", new RecordSearchFilter(mediaType: MediaType.MediaScript)),
                Option.Create("Pages", new RecordSearchFilter(mediaType: MediaType.Page, sceneType: MediaType.MediaScene)),
                Option.Create("Annotations", new RecordSearchFilter(mediaType: MediaType.Treatment, sceneType: MediaType.MediaScene)),
                Option.Create("AV Segments", new RecordSearchFilter(mediaType: MediaType.AudiovisualSegment, sceneType: MediaType.MediaScene)),
                Option.Create("AV Clips", new RecordSearchFilter(mediaType: MediaType.Clip, sceneType: MediaType.MediaScene)),
                Option.Create("Designations", new RecordSearchFilter(mediaType: MediaType.Designation, sceneType: MediaType.MediaScene)),
                Option.Create("Linked Pages", new RecordSearchFilter(mediaType: MediaType.Page, sceneType: MediaType.MediaScene, isLinked: true)),
                Option.Create("Linked Annotations", new RecordSearchFilter(mediaType: MediaType.Treatment, sceneType: MediaType.MediaScene, isLinked: true))
            }));
        }

        protected override Task OnAdd()
        {
            // Adding goes through the base AddRecord with the caption "New Media Script" and the
            // second argument as given.
            return AddRecord("New Media Script", "MS1");
        }

        protected override ICommand<IShowMediaSidebarViewCommandParameter> GetSidebarCommand()
        {
            // Hands the base the sidebar command for media scripts.
            return this.Commands.ShowMediaScriptsSidebar;
        }
    }
}
