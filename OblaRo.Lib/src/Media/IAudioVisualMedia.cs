using System;

using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Threading;
using ITimeline = OblaRo.Graphics.Animation.ITimeline;

namespace OblaRo.Media {
	/// <summary>
	/// Defines an interface to a video or audio media file.
	/// </summary>
	public interface IAudioVisualMedia : IMedia<IAudioVisualParameters, IAudioVisualInfo>, ITimeline, ICanClone<IAudioVisualMedia> {
        /// <summary>Gets the total gap at the start of the media file as a consequence of 
        /// the synchronization or re-alignment of audio and video streams</summary>
        TimeSpan MediaOffset { get; }
	}
}
