/*
 * Base contract for loadable media: status with change events, resolution and size, enhancement to
 * a vertical resolution, and the context and parameters it was built from. It is reference counted
 * asynchronously and raises property change notifications. The generic form adds typed info and
 * parameters.
 */
using System;
using System.ComponentModel;
using System.Threading;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Media;

public interface IMedia : IReferenceCounterAsync, INotify, INotifyPropertyChanged
{
    event EventHandler<ValueChangeEventArgs<MediaStatus>> StatusChanged;
    event EventHandler Changing;
    event EventHandler Changed;

    bool Enhance(int verticalResolution, CancellationToken token = default);

    SizeI Resolution { get; }
    Size Size { get; }

    MediaStatus Status { get; }

    bool IsLoaded { get; }
    bool IsFailed { get; }
    bool IsMissing { get; }

    IMediaContext MediaContext { get; }
    IMediaParameters Parameters { get; }
}

public interface IMedia<TMediaParams, TInfo> : IMedia
    where TMediaParams : IMediaParameters
    where TInfo : IMediaInfo
{
    TInfo Info { get; }
    /// <summary>
    /// This typed Parameters hides IMedia.Parameters, so the member a call reaches depends on the
    /// static type of the reference.
    /// </summary>
    TMediaParams Parameters { get; }
}
