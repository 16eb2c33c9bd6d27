/*
 * Reports whether a canvas holds, among its descendant media drawings, any whose record set's
 * media source is an audiovisual segment or a deposition segment. A null canvas gives false
 * because the null-conditional result is compared with true.
 */
using OblaRo.Models;
using System.Linq;

namespace OblaRo.Drawing
{
    public static class CanvasExtensions
    {
        public static bool HasAudiovisualContent(this Canvas c)
        {
            return c?.Children.DescendantMediaDrawings
                .Select(a => a.RecordSet.MediaSourceRecord)
                .OfType<AudiovisualSegment>()
                .Any() == true;
        }

        public static bool HasDepositionContent(this Canvas c)
        {
            return c?.Children.DescendantMediaDrawings
                .Select(a => a.RecordSet.MediaSourceRecord)
                .OfType<DepositionSegment>()
                .Any() == true;
        }
    }
}
