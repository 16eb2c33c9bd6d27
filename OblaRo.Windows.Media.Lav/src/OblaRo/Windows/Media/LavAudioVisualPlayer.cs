/*
 * Plays media through a LAV DirectShow player core and shows its video as WPF image brushes.
 * Initialize builds the renderer, the player core and a timer under SyncLock, then pushes volume,
 * balance, rate, renderer choice and finally the source path on the player's own dispatcher
 * thread. Player events come back through the Handle methods into the base class. Surface and
 * frame events are marshalled onto the renderer's dispatcher, which also resizes every brush
 * handed out by ToWpfBrush. Unload detaches everything, closes the player on its own thread and
 * waits for that thread to end.
 */
namespace OblaRo.Windows.Media;

using System.Windows;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Windows.Extensions;
using WPFMediaKit.DirectShow.MediaPlayers;


[ServiceRegistration(ServiceInstanceScope.Context, new[] { typeof(ILavAudiovisualPlayer) })]
public partial class LavAudiovisualPlayer :
    AudiovisualPlayer,
    ILavAudiovisualPlayer
{
    // Handed to each new LavPlayerCore that Initialize creates.
    private readonly IMediaContext
        _mediaContext;

    // Every brush returned by ToWpfBrush, kept so CheckRendererSize can resize its Viewbox when
    // the frame size changes; cleared on the player's dispatcher during Unload.
    private readonly List<System.Windows.Media.ImageBrush>
        _brushes = [];


    public LavAudiovisualPlayer(
        LavPlayerSettings settings,
        IDispatcher dispatcher,
        IMediaContext mediaContext,
        Lazy<IOblaRoContext> oblaRoContext)
        : base(dispatcher, oblaRoContext)
    {
        Settings = settings;
        _mediaContext = mediaContext;
        this.SupportedPlaybackRates = new Range(0.01f,3.0f);
    }


    // Returns null until Initialize has created a renderer, and again after Unload. Each call
    // makes a new brush over the same D3DImage and adds it to _brushes.
    public System.Windows.Media.TileBrush? ToWpfBrush(MediaBrush source)
    {
        if (this.Renderer is not { } r) return null;

        var asz = this.Size;
        var brush = new System.Windows.Media.ImageBrush(r.D3DImage);
        // The stream's own clockwise rotation plus the brush's rotation; the loops below fold the
        // sum into 0 to 360, so 90 from the stream and -180 from the brush give 270.
        var rot = (this.Info.VideoStream?.RotationDegreesClockwise ?? 0f) + source.Rotation;

        while (rot < 0.0f) rot += 360.0f;
        while (rot > 360.0f) rot -= 360.0f;
        if (rot != 0.0f)
        {
            var videoRotated = this.Info.VideoStream?.IsOrientationRotated ?? false;
            var brushRotated = source.IsRotatedLeft() || source.IsRotatedRight();

            var scaleXFactor = 1.0f;
            var scaleYFactor = 1.0f;
            var invScaleXFactor = 1.0f;
            var invScaleYFactor = 1.0f;

            // The four combinations of whether the stream and the brush are quarter-turned decide
            // which axis is pre-scaled by the aspect ratio or its inverse before the rotation, and
            // which inverse scale follows it.
            if (!videoRotated && !brushRotated)
            {
                scaleXFactor = asz.Aspect.Ratio;
                invScaleXFactor = 1.0f / asz.Aspect.Ratio;
            }
            else if (videoRotated && brushRotated)
            {
                scaleXFactor = 1.0f / asz.Aspect.Ratio;
                invScaleXFactor = asz.Aspect.Ratio;
            }
            else if (!videoRotated && brushRotated)
            {
                scaleYFactor = 1.0f / asz.Aspect.Ratio;
                invScaleXFactor = asz.Aspect.Ratio;
            }
            else if (videoRotated && !brushRotated)
            {
                scaleYFactor = asz.Aspect.Ratio;
                invScaleXFactor = 1.0f / asz.Aspect.Ratio;
            }

            // The transform is relative to the brush's unit square, so each step pivots on its
            // centre at 0.5, 0.5.
            brush.RelativeTransform = new System.Windows.Media.TransformGroup
            {
                Children =
                {
                    new System.Windows.Media.ScaleTransform(
                        scaleXFactor,
                        scaleYFactor,
                        0.5,
                        0.5),
                    new System.Windows.Media.RotateTransform(
                        rot,
                        0.5,
                        0.5),
                    new System.Windows.Media.ScaleTransform(
                        invScaleXFactor,
                        invScaleYFactor,
                        0.5,
                        0.5)
                }
            };
        }

        // Maps the source's normalized viewport bounds onto the player's current size.
        var view = new Spatial.Viewport(
            asz.ToSize(),
            source.Viewport.NormalizedBounds);
        brush.SetView(view);

        _brushes.Add(brush);
        // Applies the renderer's current frame size to the brush list, this new brush included, if
        // it is already known.
        this.CheckRendererSize();

        return brush;
    }

    public override async Task Unload()
    {
        await base.Unload();

        // Both are captured and the properties nulled first, so queued renderer callbacks fail
        // their ReferenceEquals check and do nothing.
        var player = this.Player;
        var renderer = this.Renderer;

        this.Player = null;
        this.Renderer = null;

        if (_pausedUpdateTimer is { } t)
        {
            _pausedUpdateTimer = null;

            t.Elapsed -= _pausedUpdateTimer_Elapsed;
            t.Enabled = false;
            t.Dispose();
        }

        // Rendering is stopped before the events are removed and the back buffer is cleared.
        if (renderer is not null)
            renderer.IsRenderingEnabled = false;

        if (player is not null)
        {
            player.MediaOpened -= this.OnMediaOpened;
            player.MediaClosed -= this.OnMediaClosed;
            player.MediaFailed -= HandlePlayerMediaFailed;
            player.MediaEnded -= HandlePlayerMediaEnded;

            player.MediaPositionChanged -= HandlePlayerMediaPositionChanged;

            player.NewAllocatorFrame -= OnPlayerNewAllocatorFrame;
            player.NewAllocatorSurface -= HandlePlayerNewAllocatorSurface;
        }

        if (renderer is not null)
        {
            await renderer.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // A zero surface pointer detaches the video surface from the D3DImage; this
                    // runs on the renderer's dispatcher.
                    renderer.SetBackBuffer(0);
                    renderer.InvalidateVideoImage();
                }
                catch (Exception e)
                {
                    Log.Handle(e);
                }
            });
        }

        // Closing, disposing and clearing the brushes run on the player's own thread, and only
        // while its dispatcher is still running.
        if (player?.Dispatcher.ShuttingOrShutDown == false)
        {
            await player.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    _brushes.Clear();
                    player.Close();
                    player.Dispose();
                }
                catch (Exception e)
                {
                    Log.Handle(e);
                }
            });

            // Joins the player's dispatcher thread off the calling thread, so Unload completes
            // only after that thread has ended.
            await Task.Run(() => player.Dispatcher.DispatcherThread?.Join());
        }
    }

    protected override async ValueTask DisposeAsyncCore()
    {
        await base.DisposeAsyncCore();
        // Unload runs after the base cleanup.
        await this.Unload();
    }

    protected override async Task Initialize(TimeSpan position, CancellationToken token)
    {
        LavPlayerCore p;

        // Everything up to the event subscriptions happens under SyncLock; cancellation is checked
        // only here, and a second call returns at once while a player exists.
        using (var cm = TimedLocker.Lock(SyncLock))
        { 
            token.ThrowIfCancellationRequested();

            if (this.Player is not null) return;

            // Created enabled with a 5000 ms interval and its Elapsed handler attached; Unload
            // detaches and disposes it.
            _pausedUpdateTimer = new System.Timers.Timer()
            {
                Enabled = true,
                Interval = 5000
            };
            _pausedUpdateTimer.Elapsed += _pausedUpdateTimer_Elapsed;

            // The renderer exists before the player is subscribed, so the first surface and frame
            // events find it.
            this.Renderer = new LavD3DRenderer
            {
                IsRenderingEnabled = true
            };

            p = new LavPlayerCore(_mediaContext);
            this.Player = p;

            p.MediaOpened += this.OnMediaOpened;
            p.MediaClosed += this.OnMediaClosed;
            p.MediaFailed += HandlePlayerMediaFailed;
            p.MediaEnded += HandlePlayerMediaEnded;

            p.MediaPositionChanged += HandlePlayerMediaPositionChanged;
                
            p.NewAllocatorFrame += OnPlayerNewAllocatorFrame;
            p.NewAllocatorSurface += HandlePlayerNewAllocatorSurface;
        }

        // The player's dispatcher thread, run in the MTA, must exist before its Dispatcher is used
        // below.
        this.EnsurePlayerThread(p);

        await p.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                //	Apply initial transform state
                p.Balance = (double)Balance;
                p.Volume = (double)Volume;
                p.SpeedRatio = (double)PlaybackRate;

                // Only "evr", in any letter case, selects the Enhanced Video Renderer; any other
                // value, null included, selects VMR9.
                if (Settings.VideoRenderer?.ToLower() == "evr")
                    p.VideoRenderer = VideoRendererType.EnhancedVideoRenderer;
                else
                    p.VideoRenderer = VideoRendererType.VideoMixingRenderer9;
                p.PreferedPositionFormat = MediaPositionFormat.MediaTime;

                //	Kick off load: setting the path opens the media
                p.SourcePath = SourcePath;
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so Initialize still completes.
                Log.Handle(e);
            }
        });
    }

    protected void EnsurePlayerThread(LavPlayerCore player) => player.EnsureThread(System.Threading.ApartmentState.MTA);

    protected override Task SeekInternal(TimeSpan value)
    {
        var p = this.Player;
        var d = p?.Dispatcher;
        if (d is null) return Task.CompletedTask;

        // MediaPosition uses 100-nanosecond units: 1.5 seconds becomes 15,000,000.
        var pos = (long) (value.TotalSeconds * 10_000_000.0);

        return d.InvokeAsync(()=>
        {
            return p.MediaPosition = pos;
        });
    }

    protected virtual void OnPlayerNewAllocatorSurface(nint pSurface)
    {
        var renderer = this.Renderer;
        if (renderer is null) return;

        renderer.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                // Skips the surface if Unload or a new Initialize replaced the renderer while this
                // call was queued.
                if (!ReferenceEquals(renderer, this.Renderer)) return;
                renderer.SetBackBuffer(pSurface);
            }
            catch (Exception e)
            {
                Log.Handle(e);
            }
        }).HandleFaulted(LogAspect.Timing);
    }

    protected virtual void OnPlayerNewAllocatorFrame()
    {
        var renderer = this.Renderer;
        // Runs once per frame, which is how brushes pick up the video's real size once frames
        // arrive.
        renderer?.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                if (!ReferenceEquals(renderer, this.Renderer)) return;
                renderer.InvalidateVideoImage();
                this.CheckRendererSize();
            }
            catch (Exception e)
            {
                Log.Handle(e);
            }
        });
    }

    protected override void OnMediaOpened()
    {
        var p = this.Player;
        var r = this.Renderer;
        
        // If Unload ran before the open event arrived, the pending Open is canceled rather than
        // completed.
        if (p is null || r is null)
            Open.TrySetCanceled();
        else
        {
            // Copied before the base handler runs, so anything it triggers sees the renderer's
            // video flag already set.
            r.HasVideo = p.HasVideo;

            base.OnMediaOpened();
            
            if (!p.HasVideo)
            {
                // With no video stream, the back buffer is cleared so no surface stays on screen.
                r.Dispatcher.InvokeAsync(() =>
                {
                    r.SetBackBuffer(0);
                }).HandleFaulted(LogAspect.Timing);
            }
        }
    }
    
    protected override void OnVolumeChanged()
    {
        var p = this.Player;
        var d = p?.Dispatcher;
        if (d is null) return;

        // Queued without waiting; Volume is read when the call runs, so the newest value wins, and
        // faults are logged. Balance and rate below work the same way.
        d.InvokeAsync(()=>
        {
            try
            {
                p.Volume = this.Volume;
            }
            catch (Exception e)
            {
                Log.Handle(e);
            }
        }).HandleFaulted(LogAspect.Timing);
    }

    protected override void OnBalanceChanged()
    {
        var p = this.Player;
        var d = p?.Dispatcher;
        if (d is null) return;

        d.InvokeAsync(()=>
        {
            try
            {
                p.Balance = this.Balance;
            }
            catch (Exception e)
            {
                Log.Handle(e);
            }
        }).HandleFaulted(LogAspect.Timing);
    }

    protected override void OnPlaybackRateChanged()
    {
        var p = this.Player;
        var d = p?.Dispatcher;
        if (d is null) return;

        d.InvokeAsync(()=>
        {
            try
            {
                p.SpeedRatio = this.PlaybackRate;
            }
            catch (Exception e)
            {
                Log.Handle(e);
            }
        }).HandleFaulted(LogAspect.Timing);
    }

    // Uses the D3DImage's pixel size; nothing changes while either side is zero or the size
    // already matches Size.
    void CheckRendererSize()
    {
        var r = this.Renderer;
        if (r is null) return;

        var rw = (int) r.D3DImage.Width;
        var rh = (int) r.D3DImage.Height;
        var asz = this.Size;

        if (rw > 0 && rh > 0 && (asz.Width != rw || asz.Height != rh))
        {
            // A 1920 by 1080 frame while Size is 1280 by 720 gives every brush a Viewbox of 0, 0,
            // 1920, 1080.
            asz = new Spatial.SizeI(rw, rh);

            foreach (var brush in _brushes)
                brush.Viewbox = new Rect(
                    0, 0,
                    asz.Width,
                    asz.Height);
        }
    }

    bool TryGetPlayerTime(out TimeSpan position)
    {
        var p = this.Player;
        if (p is null)
        {
            position = default;
            return false;
        }

        // Divides 100-nanosecond units by 10,000 to get milliseconds: 15,000,000 becomes 1,500 ms.
        var pos = p.MediaPosition / 10000d;
        position = TimeSpan.FromMilliseconds(pos);
        return true;
    }
    

    // This handler and the three after it catch and log, so an exception from the base class never
    // reaches the player's thread.
    void HandlePlayerNewAllocatorSurface(object? sender, nint pSurface)
    {
        try
        {
            OnPlayerNewAllocatorSurface(pSurface);
        }
        catch (Exception e)
        {
            Log.Handle(e);
        }
    }

    void HandlePlayerMediaPositionChanged(object? sender, EventArgs e)
    {
        try
        {
            // Position updates that arrive after Unload has nulled the player are dropped.
            if (TryGetPlayerTime(out var p))
                OnSourcePositionChanged(p);
        }
        catch (Exception ex)
        {
            Log.Handle(ex);
        }
    }

    void HandlePlayerMediaEnded()
    {
        try
        {
            OnMediaEnded();
        }
        catch (Exception ex)
        {
            Log.Handle(ex);
        }
    }
    void HandlePlayerMediaFailed(object? sender, MediaFailedEventArgs e)
    {
        try
        {
            OnMediaFailed(e.Exception);
        }
        catch (Exception ex)
        {
            Log.Handle(ex);
        }
    }

    /// <summary>
    /// The LAV player settings the media provider chose this player by.
    /// </summary>
    protected LavPlayerSettings Settings { get; }

    // Set by Initialize, nulled by Unload; queued renderer callbacks compare against it to detect
    // a replacement.
    private LavD3DRenderer? Renderer { get; set; }
    // Set and subscribed by Initialize, nulled and unsubscribed by Unload.
    private LavPlayerCore? Player { get; set; }
}
