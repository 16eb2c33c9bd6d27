/*
 * Base for media info objects that hold a source path and a load time and can be cloned or copied;
 * MediaBase sets LoadTime after each successful open.
 */
using OblaRo.IO;

using System;
using System.Net.Mime;

namespace OblaRo.Media
{
    public abstract class MediaInfo<TSelf> :
        ConstructibleObject<TSelf>, IMediaInfo
        where TSelf : MediaInfo<TSelf>, new()
    {
        /// <summary>
        /// Both values are copied as they are, so deepCopy makes no difference here.
        /// </summary>
        public override void CopyTo(TSelf destination, bool deepCopy = false)
        {
            destination.Path = Path;
            destination.LoadTime = LoadTime;
        }

        IMediaInfo ICanClone<IMediaInfo>.Clone(bool deepCopy) =>
            Clone(deepCopy);

        /// <summary>
        /// Copying into an info of another type does nothing; it doesn't throw.
        /// </summary>
        void ICanCopyTo<IMediaInfo>.CopyTo(IMediaInfo destination, bool deepCopy)
        {
            if (destination is TSelf converted)
                CopyTo(converted, deepCopy);
        }

        public string? Path { get; set; }
        public TimeSpan? LoadTime { get; set; }

        protected MediaInfo()
        { }
    }
}
