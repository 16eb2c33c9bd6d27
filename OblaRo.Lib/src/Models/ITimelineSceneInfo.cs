using OblaRo.Drawing;

namespace OblaRo.Models;

/// <summary>
/// Represents timeline scene metadata.
/// </summary>
public interface ITimelineSceneInfo
{
    /// <summary>
    /// Gets the scene's case ID.
    /// </summary>
    DatabaseId SceneId { get; }

    /// <summary>
    /// Gets the scene's display color.
    /// </summary>
    Color Color { get; }

    /// <summary>
    /// Gets the scene's display title.
    /// </summary>
    string Title { get; }

    /// <summary>
    /// Gets the scene's display description.
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Gets the scene's style.
    /// </summary>
    TimelineItemStyle Style { get; }

    /// <summary>
    /// Gets the scene's date range in the timeline.
    /// </summary>
    DateTimeRange DateRange { get; }
}
