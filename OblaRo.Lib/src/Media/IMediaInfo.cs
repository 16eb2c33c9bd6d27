/*
 * Media info with a path, copy support and an optional load time.
 */
using System;

namespace OblaRo.Media;

public interface IMediaInfo : IHasPath, ICopyable<IMediaInfo>, ICanCopyTo<IMediaInfo>
{
    TimeSpan? LoadTime { get; }
}
