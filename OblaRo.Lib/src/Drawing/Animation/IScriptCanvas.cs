using System.Threading.Tasks;
using OblaRo.Models;

namespace OblaRo.Drawing.Animation;

/// <summary>
/// A canvas that plays a script: its scenes one after another, with the scrolling text, video and
/// linked media of the current scene.
/// </summary>
public interface IScriptCanvas : ICanvas
{
    IScriptRecord Script { get; }

    IMediaAnimation CurrentScene { get; }

    bool IsVisible { get; }

    ElementContainer VideoElementContainer { get; }

    Change<bool> ToggleText();

    Change<bool> SetTextVisibility(bool isVisible);

    Change<bool> ToggleLinkedSplitScreen();

    Change<bool> SetLinkedSplitScreen(bool isSplitScreen);

    Change<bool> ToggleVideo();

    Change<bool> SetVideoVisibility(bool isVisible);

    Task<CanvasChange> ClearLinkedMedia();

    Task<CanvasChange> ShowNextScene(bool doNotAutoPlay = false);

    void InvalidateScenes();
}
