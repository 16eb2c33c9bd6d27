using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Extensions;
using OblaRo.Services;

namespace OblaRo.Drawing.Animation;

/// <summary>
/// A scene of a script: it occupies <see cref="Range"/> of the script's timeline on its
/// <see cref="ScriptCanvas"/>, and puts its content onto the canvas when loaded. Its
/// <see cref="SceneTimeline"/> maps the media's own timeline so that the scene begins at zero.
/// </summary>
public abstract class SceneAnimation : Animation
{
    private Task? _loading;
    private bool _isLoaded;

    protected SceneAnimation(TimeRange range, int index, ScriptCanvas container)
    {
        Guard.IsNotNull(container, nameof(container));

        Range = range;
        Index = index;
        Canvas = container;
    }

    public ScriptCanvas Canvas { get; }

    public ICanvasContext CanvasContext => Canvas.CanvasContext;

    public TimeRange Range { get; }

    public int Index { get; }

    public OffsetTimeline SceneTimeline { get; } = new();

    /// <summary>
    /// Whether the script moves on to the next scene when this one ends.
    /// </summary>
    public virtual bool IsAutoAdvance { get; set; }

    public bool IsLoaded
    {
        get => _isLoaded;
        private set => Notifier.SetProperty(ref _isLoaded, value);
    }

    public override string ToString() => this.ToDiagnostic(Index, Range);

    /// <summary>
    /// Loads the scene's content onto the canvas. Loading an already loaded scene does nothing,
    /// and a load that is under way (for example a preload) is awaited rather than repeated.
    /// </summary>
    public Task Load(ICaseContext caseContext, CancellationToken token = default)
    {
        lock (SyncLock)
        {
            if (_loading is null || _loading.IsFaulted || _loading.IsCanceled)
                _loading = LoadInternal(caseContext, token);

            return _loading;
        }
    }

    /// <summary>
    /// Takes the scene's content off the canvas; a scene that was never loaded is left alone.
    /// </summary>
    public async Task Unload()
    {
        Task? loading;

        lock (SyncLock)
        {
            loading = _loading;
            _loading = null;
        }

        if (loading is null)
            return;

        try
        {
            await loading;
        }
        catch (OperationCanceledException)
        {
        }

        await OnUnload();
        IsLoaded = false;
    }

    protected abstract Task OnLoad(ICaseContext caseContext, CancellationToken token = default);

    protected abstract Task OnUnload();

    private async Task LoadInternal(ICaseContext caseContext, CancellationToken token)
    {
        await OnLoad(caseContext, token);
        IsLoaded = true;
    }
}
