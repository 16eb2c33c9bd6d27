using System.Threading;
using System.Threading.Tasks;
using OblaRo.Models;
using OblaRo.Services;
using IAnimation = OblaRo.Graphics.Animation.IAnimation;

namespace OblaRo.Drawing.Animation;

/// <summary>
/// A scene of a script shown on a <see cref="ScriptCanvas"/>: a media record placed at a range
/// of the script's timeline, loaded onto the canvas while it is (about to be) shown.
/// </summary>
public interface IMediaAnimation : IAnimation
{
    ScriptCanvas Canvas { get; }

    IMediaRecord Record { get; }

    /// <summary>
    /// The scene's place in the script.
    /// </summary>
    int Index { get; }

    /// <summary>
    /// The scene's range on the script's timeline.
    /// </summary>
    TimeRange Range { get; }

    /// <summary>
    /// The timeline of the scene's own media, shifted so that the scene begins at zero.
    /// </summary>
    OffsetTimeline SceneTimeline { get; }

    bool IsAutoAdvance { get; set; }

    bool DidAutoAdvanceTo { get; set; }

    bool IsLoaded { get; }

    Task Load(ICaseContext caseContext, CancellationToken token = default);

    Task Unload();
}
