// Stand-in for WPFMediaKit (not served by the package registry).
using System;
using System.Runtime.InteropServices;
using System.Threading;
using DirectShowLib;
using WPFMediaKit.Threading;

namespace WPFMediaKit.DirectShow.MediaPlayers
{
    /// <summary>The video renderers a player can use.</summary>
    public enum VideoRendererType
    {
        VideoMixingRenderer9,
        EnhancedVideoRenderer,
    }

    /// <summary>The unit media positions are given in.</summary>
    public enum MediaPositionFormat
    {
        /// <summary>100-nanosecond units.</summary>
        MediaTime,
    }

    public class MediaFailedEventArgs : EventArgs
    {
        public MediaFailedEventArgs(string message, Exception exception)
        {
            Message = message;
            Exception = exception;
        }

        public string Message { get; }

        public Exception Exception { get; }
    }

    public delegate void NewAllocatorSurfaceDelegate(object sender, IntPtr pSurface);

    /// <summary>Filter graph chores.</summary>
    public static class DirectShowUtil
    {
        /// <summary>Disconnects every pin of <paramref name="filter"/> in <paramref name="graph"/>.</summary>
        public static void DisconnectAllPins(IGraphBuilder graph, IBaseFilter filter)
        {
            if (filter.EnumPins(out var pins) < 0 || pins is null)
                return;
            var pin = new IPin[1];
            while (pins.Next(1, pin, IntPtr.Zero) == 0)
            {
                graph.Disconnect(pin[0]);
                Release(pin[0]);
            }
        }

        /// <summary>Removes every filter from <paramref name="graph"/>.</summary>
        public static void RemoveFilters(IGraphBuilder graph)
        {
            if (graph.EnumFilters(out var filters) < 0 || filters is null)
                return;
            var filter = new IBaseFilter[1];
            while (filters.Next(1, filter, IntPtr.Zero) == 0)
            {
                DisconnectAllPins(graph, filter[0]);
                graph.RemoveFilter(filter[0]);
                Release(filter[0]);
            }
        }

        internal static void Release(object item)
        {
            if (item is not null && Marshal.IsComObject(item))
                Marshal.ReleaseComObject(item);
        }
    }

    /// <summary>
    /// A DirectShow media player: it plays the filter graph its subclass builds, on its own
    /// dispatcher's thread, and reports opening, failing, position and end of media.
    /// </summary>
    public abstract class MediaPlayerBase : WorkDispatcherObject, IDisposable
    {
        private const int GraphTimerMilliseconds = 100;

        private Timer _graphTimer;

        public event Action MediaOpened;

        public event Action MediaClosed;

        public event Action MediaEnded;

        public event EventHandler<MediaFailedEventArgs> MediaFailed;

        /// <summary>
        /// Occurs when the video renderer's allocator presents a new frame. The stand-in has no
        /// video renderer, so it never occurs.
        /// </summary>
        public event Action NewAllocatorFrame;

        /// <summary>
        /// Occurs when the video renderer's allocator makes a new surface to present on. The
        /// stand-in has no video renderer, so it never occurs.
        /// </summary>
        public event NewAllocatorSurfaceDelegate NewAllocatorSurface;

        /// <summary>Gets whether the media opened has video.</summary>
        public bool HasVideo { get; protected set; }

        /// <summary>Gets or sets the volume, 0 to 1.</summary>
        public double Volume { get; set; } = 1;

        /// <summary>Gets or sets the balance, -1 (left) to 1 (right).</summary>
        public double Balance { get; set; }

        /// <summary>Gets or sets the playback speed, 1 for normal speed.</summary>
        public double SpeedRatio
        {
            get => _speedRatio;
            set
            {
                _speedRatio = value;
                (Graph as IMediaSeeking)?.SetRate(value);
            }
        }

        private double _speedRatio = 1;

        /// <summary>Gets the filter graph being played; null while none is set up.</summary>
        protected IFilterGraph Graph { get; private set; }

        /// <summary>Starts playing the graph.</summary>
        public bool Play() => (Graph as IMediaControl)?.Run() >= 0;

        /// <summary>Pauses the graph.</summary>
        public bool Pause() => (Graph as IMediaControl)?.Pause() >= 0;

        /// <summary>Stops playing and frees the graph.</summary>
        public void Close()
        {
            StopInternal();
            FreeResources();
        }

        public void Dispose()
        {
            Close();
            Dispatcher.Shutdown();
        }

        /// <summary>Starts playing <paramref name="graph"/>: its speed is set and its position followed.</summary>
        protected void SetupFilterGraph(IFilterGraph graph)
        {
            Graph = graph;
            (graph as IMediaSeeking)?.SetRate(_speedRatio);
            _graphTimer?.Dispose();
            _graphTimer = new Timer(_ => QueueGraphTimerTick(), null, GraphTimerMilliseconds, GraphTimerMilliseconds);
        }

        /// <summary>
        /// Adds the video renderer of <paramref name="rendererType"/> to <paramref name="graph"/>.
        /// The stand-in has no video renderers.
        /// </summary>
        /// <exception cref="WPFMediaKitException">The renderer cannot be made.</exception>
        protected IBaseFilter CreateVideoRenderer(VideoRendererType rendererType, IGraphBuilder graph, int streamCount) =>
            throw new WPFMediaKitException($"The {rendererType} video renderer is not available: this build has no DirectShow.");

        /// <summary>
        /// Adds the device of <paramref name="deviceCategory"/> named <paramref name="name"/> to
        /// <paramref name="graph"/>. The stand-in has no DirectShow devices.
        /// </summary>
        /// <exception cref="WPFMediaKitException">No device of that name is there.</exception>
        protected static IBaseFilter AddFilterByName(IGraphBuilder graph, Guid deviceCategory, string name) =>
            throw new WPFMediaKitException($"The device '{name}' of category {deviceCategory:B} was not found: this build has no DirectShow devices.");

        /// <summary>Stops the graph.</summary>
        protected void StopInternal() => (Graph as IMediaControl)?.Stop();

        /// <summary>Stops following the graph and lets it go.</summary>
        protected virtual void FreeResources()
        {
            _graphTimer?.Dispose();
            _graphTimer = null;
            Graph = null;
        }

        /// <summary>Called on the dispatcher's thread for each event of the graph.</summary>
        protected virtual void OnMediaEvent(EventCode code, IntPtr lParam1, IntPtr lParam2)
        {
            if (code == EventCode.Complete)
                InvokeMediaEnded();
        }

        /// <summary>Called on the dispatcher's thread at each tick of the graph's timer.</summary>
        protected abstract void OnGraphTimerTick();

        protected void InvokeMediaOpened() => MediaOpened?.Invoke();

        protected void InvokeMediaClosed(EventArgs e) => MediaClosed?.Invoke();

        protected void InvokeMediaEnded() => MediaEnded?.Invoke();

        protected void InvokeMediaFailed(MediaFailedEventArgs e) => MediaFailed?.Invoke(this, e);

        private void QueueGraphTimerTick()
        {
            if (Dispatcher.ShuttingOrShutDown || Dispatcher.DispatcherThread is null)
                return;
            Dispatcher.BeginInvoke(() =>
            {
                if (Graph is not null)
                    OnGraphTimerTick();
            });
        }
    }

    /// <summary>A media player that reports and moves the position of its graph.</summary>
    public abstract class MediaSeekingPlayer : MediaPlayerBase
    {
        private long _reportedPosition = -1;

        public event EventHandler MediaPositionChanged;

        /// <summary>Gets or sets the unit of positions.</summary>
        public MediaPositionFormat PreferedPositionFormat { get; set; } = MediaPositionFormat.MediaTime;

        /// <summary>Gets or sets the position in the media, in 100-nanosecond units.</summary>
        public virtual long MediaPosition
        {
            get => Seeking is { } seeking && seeking.GetCurrentPosition(out var position) >= 0 ? position : 0;
            set => Seeking?.SetPosition(value);
        }

        /// <summary>Gets the length of the media, in 100-nanosecond units.</summary>
        public long MediaDuration => Seeking is { } seeking && seeking.GetDuration(out var duration) >= 0 ? duration : 0;

        private IMediaSeeking Seeking => Graph as IMediaSeeking;

        /// <summary>Reports a position that moved since the last tick, and the end of the media once a running graph reaches it.</summary>
        protected override void OnGraphTimerTick()
        {
            var position = MediaPosition;
            if (position != _reportedPosition)
            {
                _reportedPosition = position;
                InvokeMediaPositionChanged(EventArgs.Empty);
            }
            if (HasReachedEnd())
                OnMediaEvent(EventCode.Complete, IntPtr.Zero, IntPtr.Zero);
        }

        protected void InvokeMediaPositionChanged(EventArgs e) => MediaPositionChanged?.Invoke(this, e ?? EventArgs.Empty);

        /// <summary>Gets whether a running graph played its media to the end.</summary>
        private bool HasReachedEnd()
        {
            var duration = MediaDuration;
            return duration > 0 && MediaPosition >= duration
                && Graph is IMediaControl control && control.GetState(0, out var state) >= 0 && state == FilterState.Running;
        }

        protected override void FreeResources()
        {
            _reportedPosition = -1;
            base.FreeResources();
        }
    }
}
