/*
 * Four read-only strings whose values come from nameof, so RemoveOverlaps_IsOverlap returns
 * "RemoveOverlaps_IsOverlap", and renaming a property changes the string it returns.
 */
using OblaRo.Media;

namespace OblaRo.Models
{
    //========================================================================================================

    public static class DesignationMetadata
    {
        public static string RemoveOverlaps_IsStartChanged { get => nameof(RemoveOverlaps_IsStartChanged); }
        public static string RemoveOverlaps_IsStopChanged { get => nameof(RemoveOverlaps_IsStopChanged); }
        public static string RemoveOverlaps_IsSplitByRemoval { get => nameof(RemoveOverlaps_IsSplitByRemoval); }
        public static string RemoveOverlaps_IsOverlap { get => nameof(RemoveOverlaps_IsOverlap); }
    }
}
