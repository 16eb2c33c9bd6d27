using MvvmCross.Base;
using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace OblaRo.ViewModels.MediaTrees
{
    /// <summary>
    /// A view model class which represents the audio &amp; visual items.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IVideosTabViewModel))]
    public sealed class VideosTabViewModel : MediaTabViewModelBase<AudioVisual>, IVideosTabViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VideosTabViewModel"/> class.
        /// </summary>
        /// <param name="context">The audio &amp; visual context.</param>
        public VideosTabViewModel(IMediaTreeContext<AudioVisual> context)
            : base(context)
        {
            // Adds media-type filters for this tab; each option carries the types it lets through.
            this.LocalFilterTypes.AddRange(new[]
            {
                Option.Create("AV Segments", new[]{ typeof(AudioVisualSegment) }),
                Option.Create("Clips", new[]{ typeof(Clip) })
            }.AsReadOnlyArray());
        }

        /// <inheritdoc />
        protected override Task OnAdd()
        {
            // Opens the file browser at the audio-visual folder instead of adding an item
            // directly.
            return this.OblaRoContext.CommandManager.Commands.ShowFileBrowser.Execute(this.OblaRoContext.Paths.AudioVisualsFolder);
        }
    }
}
