/*
 * Builds a video export of one script by turning each of its child scenes, in child order, into a
 * clip for the base video exporter.
 */
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Settings;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.IO.Export
{
    public class ScriptVideoExport : VideoExport<IScriptRecord>
    {
        public ScriptVideoExport(IScriptRecord record, string outputPath, AudiovisualEncoderSettings encoding, IExportContext exportContext, IMediaContext mediaContext) :
            base(record, outputPath, encoding, exportContext, mediaContext)
        { }

        public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
        {
            // Passes EncoderSettings.Clone(true) to the new export instead of the same settings
            // object.
            return new ScriptVideoExport(Records[0], newOutputPath, EncoderSettings.Clone(true), ExportContext, MediaContext);
        }

        protected override async Task<IReadOnlyArray<VideoExportClip>> GetClips()
        {
            var script = Records[0];
            await script.LoadChildren(ExportContext.Repository);
            // Children are loaded first, and a child that is not an ISceneRecord makes the cast
            // throw InvalidCastException.
            return script.Children.ReadOnly.Select((r, i) => new VideoExportClip((ISceneRecord)r)).ToReadOnly();
        }
    }
}
