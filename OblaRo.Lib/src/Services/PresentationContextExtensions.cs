using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Services;

/// <summary>
/// Each overload wraps its input in a collection and forwards to a context CanPublish overload, so
/// the decision always rests with the context. The drawing-group overload collects the record set
/// of every MediaDrawing in each container and its descendants, skipping drawings whose set is
/// empty. If no drawing has media, the context receives an empty collection, and the result for
/// that case depends on the context. Single-record and single-set checks forward a one-element
/// array.
/// </summary>
public static class PresentationContextExtensions
{

    /// <summary>
    /// Returns true if the given media record can be presented 
    /// on screen as determined by the context.
    /// </summary>
    /// <param name="record">The media record to test.</param>
    /// <returns>True if the media can be presented on-screen, false otherwise.</returns>
    public static Task<bool> CanPublish(this IPresentationContext pc, IMediaRecord record) =>
        pc.CanPublish(new IMediaRecord[] { record });


    /// <summary>
    /// Returns true if the given media set can be presented 
    /// on screen as determined by the context.
    /// </summary>
    /// <param name="media">The media set to test.</param>
    /// <returns>True if the media can be presented on-screen, false otherwise.</returns>
    public static Task<bool> CanPublish(this IPresentationContext pc, MediaRecordSet media) =>
        pc.CanPublish(new MediaRecordSet[] { media });


    /// <summary>
    /// Returns true if the given drawing can be presented on-screen as determined by its media content.
    /// </summary>
    /// <param name="d">The drawing to test.</param>
    /// <returns>True if the drawing can be presented on-screen, false otherwise.</returns>
    public static Task<bool> CanPublish(this IPresentationContext pc, ICanvasDrawing d) =>
        pc.CanPublish(d.AsReadOnlyArrayOf());


    /// <summary>
    /// Returns true if any MediaDrawing member found in the containers can be presented on-screen.
    /// </summary>
    /// <param name="containers">A list of drawing containers to test the media content of.</param>
    /// <returns>True if the media can be presented on-screen, false otherwise.</returns>
    public static Task<bool> CanPublish(this IPresentationContext pc, IReadOnlyArray<ICanvasDrawing> containers) =>
        pc.CanPublish(containers.SelectMany(p =>
            p.FindRelations<MediaDrawing>(RelationScope.CurrentAndDescendants,
                d => !d.RecordSet.IsEmpty))
            .Select(d => d.RecordSet)
            .ToReadOnly());
}
