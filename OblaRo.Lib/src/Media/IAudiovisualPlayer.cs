/*
 * Asynchronous media player. Load takes probed info plus a start position and can be cancelled.
 * Play, Pause and Seek each report success as a bool. Position changes arrive as old/new value
 * events. Disposal is asynchronous.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Media;

public interface IAudiovisualPlayer : IAsyncDisposable, IHasDispatcher
{
    event EventHandler<ValueChangeEventArgs<TimeSpan>> PositionChanged;

    Task Load(IAudiovisualInfo info, TimeSpan position, CancellationToken token = default);
    Task Unload();

    Task<bool> Play();
    Task<bool> Pause();
    Task<bool> Seek(TimeSpan position);

    TimeSpan Duration { get; }
    TimeSpan Position { get; }
    string SourcePath { get; }
    SizeI Size { get; }
    float PlaybackRate { get; set; }
    Range SupportedPlaybackRates { get; }
}
