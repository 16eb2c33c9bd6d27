/*
 * Builds a video export whose clip list comes directly from the given scene records, with no
 * repository read, unlike the script export, which loads a script's children first.
 */
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Settings;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.IO.Export
{
    /// <summary>
    /// Exports one video clip per scene record, in the order the records are given.
    /// </summary>
    public class ScenesVideoExport : VideoExport<ISceneRecord>
    {
        public ScenesVideoExport(IReadOnlyArray<ISceneRecord> records, string outputPath, AudiovisualEncoderSettings encoding, IExportContext exportContext, IMediaContext mediaContext) :
            base(records, outputPath, encoding, exportContext, mediaContext)
        { }

        public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
        {
            // The copy gets a clone of the encoder settings, while the records and both contexts
            // are passed on as they are.
            return new ScenesVideoExport(Records, newOutputPath, EncoderSettings.Clone(true), ExportContext, MediaContext);
        }

        protected override Task<IReadOnlyArray<VideoExportClip>> GetClips()
        {
            // No loading is needed, so an already completed task is returned.
            return Task.FromResult(Records.Select((r, i) => new VideoExportClip(r)).ToReadOnly());
        }
    }

}
