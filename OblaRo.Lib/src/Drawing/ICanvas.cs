using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Drawing.Animation;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;

namespace OblaRo.Drawing;

/// <summary>
/// The root drawing that a canvas view shows: its media container with the panes, and the
/// timeline of the media it plays.
/// </summary>
public interface ICanvas : IDrawingContainer
{
    event EventHandler ActivePaneChanged;

    MediaContainer MediaContainer { get; }

    MediaPane ActivePane { get; }

    ITimeline Timeline { get; }

    bool UpdateTransforms();

    Task<ReferenceHoldingList<Canvas>> CloneWithReference(CancellationToken token = default);
}
