using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Transcripts;

public static class DesignationSceneOrdering
{
    /// <summary>
    /// Sorts the scenes of a designation list: by their transcript's place in the given order
    /// (an empty order leaves that key out), then, when asked, by highlighter and by first page and
    /// line. Scenes that tie keep their order; scenes without a designation go after the others.
    /// </summary>
    public static IEnumerable<ISceneRecord> OrderBy(this IEnumerable<ISceneRecord> scenes, IReadOnlyList<Deposition> depositionOrder, bool byHighlighter, bool byPageLine)
    {
        return scenes
            .Select((scene, index) => (Scene: scene, Index: index, Designation: scene.Attachment as Designation))
            .OrderBy(s => s.Designation is null ? 1 : 0)
            .ThenBy(s => DepositionPlace(s.Designation, depositionOrder))
            .ThenBy(s => byHighlighter ? s.Designation?.Limit?.HighlighterId ?? int.MaxValue : 0)
            .ThenBy(s => byPageLine ? s.Designation?.Limit?.PageLineRange.Begin ?? PageLine.MinValue : PageLine.MinValue)
            .ThenBy(s => s.Index)
            .Select(s => s.Scene);
    }

    private static int DepositionPlace(Designation? designation, IReadOnlyList<Deposition> depositionOrder)
    {
        if (depositionOrder.Count == 0 || designation?.Parent?.Parent is not { } deposition)
            return 0;

        var place = depositionOrder.IndexOfEquivalent(deposition);
        return place < 0 ? int.MaxValue : place;
    }
}
