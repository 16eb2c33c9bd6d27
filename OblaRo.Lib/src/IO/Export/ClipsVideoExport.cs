/*
 * Exports clip records as a video by wrapping each record in a VideoExportClip for the VideoExport
 * base, which handles encoding with the given settings and media context.
 */
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.IO.Export;

public class ClipsVideoExport : VideoExport<IClipRecord>, IExportToFile
{
    public ClipsVideoExport(IReadOnlyArray<IClipRecord> records, string outputPath, AudiovisualEncoderSettings encoding, IExportContext exportContext, IMediaContext mediaContext)
        : base(records, outputPath, encoding, exportContext, mediaContext)
    {
    }

    /// <summary>
    /// The copy gets Clone(true) of the encoder settings, while the records and both contexts are
    /// passed unchanged.
    /// </summary>
    public override IExportToFile Clone(string newOutputPath, bool deepCopy = false) =>
        new ClipsVideoExport(Records, newOutputPath, EncoderSettings.Clone(true), ExportContext, MediaContext);

    /// <summary>
    /// The clips are built synchronously and returned as an already completed task.
    /// </summary>
    protected override Task<IReadOnlyArray<VideoExportClip>> GetClips() => Task.FromResult(Records.Select((r, i) => new VideoExportClip(r)).ToReadOnly());
}
